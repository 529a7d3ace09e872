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
            foreach (Parameter parameter in element.Parameters)
            {
                if (parameter.StorageType == StorageType.ElementId
                    && element.Document.GetElement(parameter.AsElementId()) is Level level
                    && level.Name == levelName)
                {
                    return true;
                }
            }

            return false;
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
