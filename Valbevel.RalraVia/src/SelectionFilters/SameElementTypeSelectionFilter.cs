/*
 * Lets a pick accept only other elements whose full category name, family name and type name equal
 * those of a base element, captured once at construction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.SelectionFilters
{
    public class SameElementTypeSelectionFilter : ISelectionFilter
    {
        private string _categoryName;
        private string _familyName;
        private string _typeName;
        private Element _sourceElement;

        /// <summary>
        /// The base element needs a non-null Category, since FullName reads its Name.
        /// </summary>
        public SameElementTypeSelectionFilter(Element baseElement)
        {
            _categoryName = baseElement.Category.FullName();
            _familyName = baseElement.GetFamilyName();
            _typeName = baseElement.GetTypeName();
            _sourceElement = baseElement;
        }

        public bool AllowElement(Element elem)
        {
            // Without this, the base element would match itself.
            if (elem.Id == _sourceElement.Id) return false;

            // An element without a category yields null here.
            return elem.Category?.FullName() == _categoryName
                && elem.GetFamilyName() == _familyName
                && elem.GetTypeName() == _typeName;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
