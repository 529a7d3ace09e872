// Stand-in for the host's API (in-memory): the user-visible labels of built-in categories,
// built-in parameters, units and symbols (Russian, as the host's localized build shows them).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class LabelUtils
    {
        private static readonly Dictionary<BuiltInCategory, string> _categoryLabels = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_Walls] = "Стены",
            [BuiltInCategory.OST_Views] = "Виды",
            [BuiltInCategory.OST_Schedules] = "Спецификации",
            [BuiltInCategory.OST_Sheets] = "Листы",
            [BuiltInCategory.OST_Levels] = "Уровни",
            [BuiltInCategory.OST_Grids] = "Оси",
            [BuiltInCategory.OST_Dimensions] = "Размеры",
            [BuiltInCategory.OST_DetailComponents] = "Элементы узлов",
            [BuiltInCategory.OST_Lines] = "Линии",
            [BuiltInCategory.OST_GenericAnnotation] = "Типовые аннотации",
            [BuiltInCategory.OST_TextNotes] = "Текстовые примечания",
            [BuiltInCategory.OST_Viewports] = "Видовые экраны",
            [BuiltInCategory.OST_SectionBox] = "Границы 3D вида",
            [BuiltInCategory.OST_RevisionClouds] = "Облака изменений",
            [BuiltInCategory.OST_RevisionCloudTags] = "Марки облаков изменений",
            [BuiltInCategory.OST_RasterImages] = "Растровые изображения",
            [BuiltInCategory.OST_Constraints] = "Зависимости",
            [BuiltInCategory.OST_HighlightReferences] = "Выделение опорных элементов",
            [BuiltInCategory.OST_RvtLinks] = "Связанные файлы RVT"
        };

        private static readonly Dictionary<BuiltInParameter, string> _parameterLabels = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ELEM_CATEGORY_PARAM] = "Категория",
            [BuiltInParameter.ELEM_CATEGORY_PARAM_MT] = "Категория",
            [BuiltInParameter.ELEM_FAMILY_PARAM] = "Семейство",
            [BuiltInParameter.ELEM_TYPE_PARAM] = "Тип",
            [BuiltInParameter.SYMBOL_NAME_PARAM] = "Имя типа",
            [BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM] = "Имя семейства",
            [BuiltInParameter.MATERIAL_NAME] = "Имя",
            [BuiltInParameter.PHASE_CREATED] = "Стадия возведения",
            [BuiltInParameter.PHASE_DEMOLISHED] = "Стадия сноса",
            [BuiltInParameter.HOST_FLIPPED] = "Основа отражена",
            [BuiltInParameter.DOOR_NUMBER] = "Марка"
        };

        /// <summary>
        /// Throws for a value that has no label (a category id that is not a named built-in one).
        /// </summary>
        public static string GetLabelFor(BuiltInCategory category)
        {
            // Only the categories in the table above have a label in this stub, so many built-in
            // categories that Revit labels make this stub throw.
            if (!_categoryLabels.TryGetValue(category, out var label))
            {
                throw new Exceptions.InvalidOperationException("The category has no label.");
            }
            return label;
        }

        public static string GetLabelFor(BuiltInParameter parameter)
        {
            // Only the parameters in the table above have a label in this stub, so many built-in
            // parameters that Revit labels make this stub throw.
            if (!_parameterLabels.TryGetValue(parameter, out var label))
            {
                throw new Exceptions.InvalidOperationException("The parameter has no label.");
            }
            return label;
        }

        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            return UnitTable.GetUnit(unitTypeId).Label;
        }

        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId)
        {
            return UnitTable.GetSymbolLabel(symbolTypeId);
        }

        internal static IEnumerable<BuiltInCategory> LabelledCategories => _categoryLabels.Keys;
    }
}
