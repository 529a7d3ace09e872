using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Valbevel.RalraVia.RevitExtensions
{
    /// <summary>
    /// Double fields of the norms schemas are plain numbers, declared with the custom spec, so
    /// they are written and read in the custom unit.
    /// </summary>
    public static class EntityExtension
    {
        public static FieldBuilder SetCustomUnitType(this FieldBuilder fieldBuilder)
        {
            return fieldBuilder.SetSpec(SpecTypeId.Custom);
        }

        public static void SetCustomDouble(this Entity entity, Field field, double value)
        {
            entity.Set(field, value, UnitTypeId.Custom);
        }

        public static double GetCustomDouble(this Entity entity, Field field)
        {
            return entity.Get<double>(field, UnitTypeId.Custom);
        }
    }
}
