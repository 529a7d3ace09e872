using Autodesk.Revit.DB;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static class ElementExtension
    {
        /// <summary>
        /// The norms stored on the element in the current schema, or null when it has none.
        /// </summary>
        public static NormsElement GetNormsElement(this Element element)
        {
            var entity = element.GetEntity(NormsElement.GetOrCreateSchema());
            return entity != null && entity.IsValid() ? new NormsElement(entity) : null;
        }

        public static string GetFamilyName(this Element element)
        {
            return element.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)?.AsValueString() ?? string.Empty;
        }

        public static string GetTypeName(this Element element)
        {
            return element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsValueString() ?? string.Empty;
        }
    }
}
