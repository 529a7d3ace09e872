// Stand-in for the host's API (in-memory): views, what they show, and their temporary
// hide/isolate mode.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan,
        Legend,
        Schedule
    }

    public enum TemporaryViewMode
    {
        TemporaryHideIsolate
    }

    public partial class View : Element
    {
        private readonly HashSet<ElementId> _temporarilyHidden = new HashSet<ElementId>();
        private bool _temporaryHideIsolate;

        internal View()
        {
        }

        public bool IsTemplate { get; internal set; }

        public ViewType ViewType { get; internal set; }

        public bool IsTemporaryHideIsolateActive()
        {
            return _temporaryHideIsolate;
        }

        /// <summary>
        /// Hides the elements in this view until the temporary mode is turned off.
        /// </summary>
        public void HideElementsTemporary(ICollection<ElementId> elementIdSet)
        {
            _temporaryHideIsolate = true;
            _temporarilyHidden.UnionWith(elementIdSet);
        }

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            _temporaryHideIsolate = false;
            _temporarilyHidden.Clear();
        }

        /// <summary>
        /// Whether the element is shown in this view: an element with a category that is neither a
        /// type nor a view, belongs to no other view, and is not temporarily hidden here.
        /// </summary>
        internal virtual bool Shows(Element element)
        {
            return element.Category != null
                   && !(element is ElementType)
                   && !(element is View)
                   && (element.OwnerViewId == ElementId.InvalidElementId || element.OwnerViewId == Id)
                   && !_temporarilyHidden.Contains(element.Id);
        }
    }
}
