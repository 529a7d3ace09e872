// Stand-in for the host's API (in-memory): the selection of a UI document, selection filters.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// Holds the selected references; selecting element ids selects references to those elements.
    /// A change of the selection raises the application's SelectionChanged event.
    /// </summary>
    public class Selection
    {
        private readonly UIDocument _uiDocument;

        internal Selection(UIDocument uiDocument)
        {
            _uiDocument = uiDocument;
        }

        /// <summary>
        /// The ids of the selected elements of the document (for a linked element, its link instance).
        /// </summary>
        public ICollection<ElementId> GetElementIds()
        {
            return _uiDocument.Document.SelectedReferences.Select(r => r.ElementId).Distinct().ToList();
        }

        /// <summary>
        /// Ids that are not elements of the document are left out.
        /// </summary>
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            var document = _uiDocument.Document;
            Change(elementIds.Select(document.GetElement).Where(e => e != null).Distinct().Select(e => new Reference(e)).ToList());
        }

        public IList<Reference> GetReferences()
        {
            return _uiDocument.Document.SelectedReferences.ToList();
        }

        public void SetReferences(IList<Reference> references)
        {
            Change(references.Where(r => r != null && _uiDocument.Document.GetElement(r.ElementId) != null).ToList());
        }

        private void Change(List<Reference> references)
        {
            _uiDocument.Document.SelectedReferences = references;
            _uiDocument.Application?.RaiseSelectionChanged(_uiDocument.Document);
        }
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);

        bool AllowReference(Reference reference, XYZ position);
    }
}
