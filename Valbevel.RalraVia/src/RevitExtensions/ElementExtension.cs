using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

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

        /// <summary>
        /// An element of the model that estimates count: a model category other than the ones the
        /// export never loads, not a type and not drawn in one view only. Categories disabled in the
        /// plug-in's settings count only when the caller lists categories for those settings.
        /// </summary>
        public static bool IsPhysicalElement(this Element element, bool fromCategoriesSettings = false)
        {
            var category = element?.Category;
            return category != null
                   && category.CategoryType == CategoryType.Model
                   && element is not ElementType
                   && element.OwnerViewId == ElementId.InvalidElementId
                   && !XmlDocumentCreator.IsLoadIgnoredCategory(category, !fromCategoriesSettings);
        }

        /// <summary>
        /// Whether one of the element's parameters refers to the level of that name.
        /// </summary>
        public static bool IsFindLevelInParam(this Element element, string levelName)
        {
            return FindLevelsInParams(element).Any(level => level.Name == levelName);
        }

        /// <summary>
        /// The element's level, or the first level one of its parameters refers to.
        /// </summary>
        public static ElementId GetLevelIdEx(this Element element)
        {
            return element.LevelId != ElementId.InvalidElementId
                ? element.LevelId
                : FindLevelsInParams(element).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }

        private static IEnumerable<Level> FindLevelsInParams(Element element)
        {
            return element.Parameters.Cast<Parameter>()
                .Where(parameter => parameter.StorageType == StorageType.ElementId)
                .Select(parameter => element.Document.GetElement(parameter.AsElementId()) as Level)
                .Where(level => level != null);
        }

        public static IEnumerable<Material> GetPaintedMaterials(this Element element)
        {
            return element.GetMaterialIds(true).Select(id => element.Document.GetElement(id)).OfType<Material>();
        }

        /// <summary>
        /// Whether the host keeps material quantities for the element's category.
        /// </summary>
        public static bool CanContainsMaterials(this Element element)
        {
            return element.Category?.HasMaterialQuantities == true;
        }

        /// <summary>
        /// The material a layer of this function takes when it has none of its own: the material of
        /// the type's category.
        /// </summary>
        public static Material GetMaterial(this HostObjAttributes hostObjAttributes, MaterialFunctionAssignment function)
        {
            return hostObjAttributes.Category?.Material;
        }

        /// <summary>
        /// Whether the parameter holds a measured value, shown in display units.
        /// </summary>
        public static bool HasDisplayUnitType(this Parameter parameter)
        {
            return UnitTypeConverter.MeasurableSpecs.Contains(parameter.Definition.GetDataType());
        }

        /// <summary>
        /// The type of an element with a layered (compound) structure, or null.
        /// </summary>
        public static HostObjAttributes GetHostObjAttributes(this Element element)
        {
            return element.Document.GetElement(element.GetTypeId()) as HostObjAttributes;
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
