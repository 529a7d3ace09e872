// Stand-in for the host's API (in-memory): categories of a document, category sets.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Built-in categories, int-based as the host's; the values are this stand-in's own
    /// (negative, as built-in ids are). Only the members the add-in names.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -5000001,
        OST_Views = -5000002,
        OST_Schedules = -5000003,
        OST_Sheets = -5000004,
        OST_Levels = -5000005,
        OST_Grids = -5000006,
        OST_Dimensions = -5000007,
        OST_DetailComponents = -5000008,
        OST_Lines = -5000009,
        OST_GenericAnnotation = -5000010,
        OST_TextNotes = -5000011,
        OST_Viewports = -5000012,
        OST_SectionBox = -5000013,
        OST_RevisionClouds = -5000014,
        OST_RevisionCloudTags = -5000015,
        OST_RasterImages = -5000016,
        OST_Constraints = -5000017,
        OST_HighlightReferences = -5000018,
        OST_RvtLinks = -5000019
    }

    public partial class Category
    {
        internal Category(Document document, ElementId id, string name, Category parent)
        {
            Document = document;
            Id = id;
            Name = name;
            Parent = parent;
        }

        internal Document Document { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public Category Parent { get; }

        /// <summary>
        /// Model for the categories of building elements (walls, links and categories added by a
        /// test or example), annotation for the other built-in ones; a subcategory takes its
        /// parent's.
        /// </summary>
        public CategoryType CategoryType => Parent?.CategoryType
            ?? (Id.Value == (long)BuiltInCategory.OST_Walls || Id.Value == (long)BuiltInCategory.OST_RvtLinks || !LabelUtils.LabelledCategories.Any(c => (long)c == Id.Value)
                ? CategoryType.Model
                : CategoryType.Annotation);

        /// <summary>
        /// The stand-in gives no category a material.
        /// </summary>
        public Material Material { get; }

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            return document.Settings.Categories.Find(categoryId);
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return document.Settings.Categories.Find(new ElementId((long)categoryId));
        }
    }

    public enum CategoryType
    {
        Model = 1,
        Annotation = 2
    }

    /// <summary>
    /// The categories of a document; a category of another category is reached through Parent.
    /// </summary>
    public class Categories : IEnumerable
    {
        private readonly List<Category> _categories = new List<Category>();

        internal Categories()
        {
        }

        public Category this[BuiltInCategory categoryId]
        {
            get
            {
                var category = Find(new ElementId((long)categoryId));
                if (category == null)
                {
                    throw new Exceptions.InvalidOperationException("The category is not in the document.");
                }
                return category;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _categories.Where(c => c.Parent == null).ToList().GetEnumerator();
        }

        internal Category Find(ElementId id)
        {
            return _categories.FirstOrDefault(c => c.Id == id);
        }

        internal void Add(Category category)
        {
            _categories.Add(category);
        }
    }

    public class Settings
    {
        internal Settings()
        {
            Categories = new Categories();
        }

        public Categories Categories { get; }
    }

    /// <summary>
    /// The categories of the current selection, as the host hands them to an availability check.
    /// </summary>
    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _categories = new List<Category>();

        public bool IsEmpty => _categories.Count == 0;

        public bool Insert(Category category)
        {
            if (category == null || _categories.Any(c => c.Id == category.Id))
            {
                return false;
            }
            _categories.Add(category);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return _categories.GetEnumerator();
        }
    }
}
