// Stand-in for the host's API (in-memory): dockable panes - ids, registration data from the
// provider, and the pane that can be shown or hidden.
using System;

namespace Autodesk.Revit.UI
{
    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value)
        {
            Guid = value;
        }

        internal Guid Guid { get; }

        public bool Equals(DockablePaneId other)
        {
            return !(other is null) && other.Guid == Guid;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DockablePaneId);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId PropertiesPalette { get; } = new DockablePaneId(new Guid("B5A9C7E1-7F4D-4C2A-9E51-1B1A8D9A0001"));
        }
    }

    public enum DockPosition
    {
        Tabbed,
        Floating
    }

    public class DockablePaneState
    {
        internal DockablePaneState()
        {
        }

        public DockPosition DockPosition { get; set; } = DockPosition.Floating;

        public DockablePaneId TabBehind { get; set; }
    }

    /// <summary>
    /// What a provider sets up when its pane is registered. The element is a WPF element, kept
    /// here as an object.
    /// </summary>
    public class DockablePaneProviderData
    {
        private object _frameworkElement;

        internal DockablePaneProviderData()
        {
        }

        public System.Windows.FrameworkElement FrameworkElement
        {
            get
            {
                return (System.Windows.FrameworkElement)_frameworkElement;
            }
            set
            {
                _frameworkElement = value;
            }
        }

        public DockablePaneState InitialState { get; } = new DockablePaneState();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        private bool _isShown;

        internal DockablePane(bool isShown)
        {
            _isShown = isShown;
        }

        public void Show()
        {
            _isShown = true;
        }

        public void Hide()
        {
            _isShown = false;
        }

        public bool IsShown()
        {
            return _isShown;
        }
    }
}
