using System.Collections.Generic;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Holders;


namespace Valbevel.RalraVia.RevitExtensions
{
    public static class CategoryExtension
    {
        /// <summary>
        /// Возвращает тип категори на основании Id.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public static BuiltInCategory GetBuiltInCategory(this Category category)
        {
            // Ids that are not built-in values, as for user-made subcategories, map to INVALID
            // instead of an undefined enum value.
            if (System.Enum.IsDefined(typeof(BuiltInCategory), (int)category.Id.Value))
            {
                return (BuiltInCategory)category.Id.Value;
            }

            return BuiltInCategory.INVALID;
        }

        /// <summary>
        /// Возвращает полное имя категории.
        /// Например; Электрооборудование: Электрооборудование.
        /// </summary>
        /// <param name="category">Категория.</param>
        /// <returns></returns>
        public static string FullName(this Category category)
        {
            // Parent names are prefixed level by level, e.g. a subcategory "B" under "A" gives "A:
            // B".
            var name = category.Name;
            var currentCategory = category;
            while (currentCategory.Parent != null)
            {
                currentCategory = currentCategory.Parent;
                name = $"{currentCategory.Name}: {name}";
            }
            return name;
        }

        /// <summary>
        /// Проверяет, исключена ли категория из проверки.
        /// </summary>
        /// <param name="category">Категория для проверки.</param>
        /// <returns></returns>
        public static bool IsDisabled(this Category category)
        {
            // Если список пустой - возвращать false;
            if (SettingsHolder.DisabledCategories == null || SettingsHolder.DisabledCategories.Count == 0) return false;

            // Если список категорий включает проверяемую категорию - возвращать true
            if (SettingsHolder.DisabledCategories.ContainsKey(category.GetBuiltInCategory())) return true;
            else return false;
        }

        /// <summary>
        /// Проверяет наличие исключенных параметроv для заданной категории.
        /// </summary>
        /// <param name="category">Категория для проверки.</param>
        /// <returns> Возвращает результат проверки наалия исключенных параметров для заданной категории.</returns>
        public static bool HasDisabledParameters(this Category category)
        {
            // A null or empty settings map means no category has excluded parameters.
            if (SettingsHolder.DisabledParametersByCategory == null || SettingsHolder.DisabledParametersByCategory.Count == 0) return false;

            var cat = category.GetBuiltInCategory();
            // A key with an empty list counts as having none, so callers can skip
            // GetDisabledParameters.
            return SettingsHolder.DisabledParametersByCategory.ContainsKey(cat) && SettingsHolder.DisabledParametersByCategory[cat].Count > 0;
        }

        /// <summary>
        /// Возвращает список исключенных параметрова для заданной категории.
        /// </summary>
        /// <param name="category">Категория для проверки.</param>
        /// <returns>Возвращает список исключенных параметров для заданной категории.</returns>
        public static List<string?> GetDisabledParameters(this Category category)
        {
            // Unlike HasDisabledParameters, this does not allow for a null map.
            var cat = category.GetBuiltInCategory();
            // The stored settings list itself is returned, so changes by the caller alter the
            // settings.
            if (SettingsHolder.DisabledParametersByCategory.ContainsKey(cat)) return SettingsHolder.DisabledParametersByCategory[cat];
            // A category with no entry gets a new empty list rather than null.
            return new List<string?>();
        }
    }
}
