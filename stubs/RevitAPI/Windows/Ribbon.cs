// Stand-in for the host's API (in-memory): the Autodesk.Windows ribbon control - its tabs,
// panels and items, as the host's own ribbon and the add-ins' tabs and panels put them there.
// Brushes and the dispatcher are WPF objects, kept as objects.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        private readonly Thread _thread = Thread.CurrentThread;
        private object _dispatcher;

        internal RibbonControl()
        {
            foreach (var name in new[] { "Архитектура", "Вставка", "Аннотации", "Вид", "Управление" })
            {
                Tabs.Add(new RibbonTab { AutomationName = name });
            }
        }

        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        /// <summary>
        /// The dispatcher of the thread that made the ribbon.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get
            {
                if (_dispatcher == null)
                {
                    _dispatcher = Dispatcher.FromThread(_thread) ?? (Thread.CurrentThread == _thread ? Dispatcher.CurrentDispatcher : null);
                }
                return (Dispatcher)_dispatcher;
            }
        }
    }

    public class RibbonTab
    {
        private bool _isActive;

        public string AutomationName { get; set; }

        /// <summary>
        /// Activating a tab deactivates the others.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                if (value)
                {
                    foreach (var tab in ComponentManager.Ribbon.Tabs.Where(t => t != this))
                    {
                        tab._isActive = false;
                    }
                }
                _isActive = value;
            }
        }

        public bool IsEnabled { get; set; } = true;

        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        private object _customPanelTitleBarBackground;

        public RibbonPanelSource Source { get; set; }

        public bool IsVisible { get; set; } = true;

        public Brush CustomPanelTitleBarBackground
        {
            get
            {
                return (Brush)_customPanelTitleBarBackground;
            }
            set
            {
                _customPanelTitleBarBackground = value;
            }
        }

        internal Revit.UI.RibbonPanel RevitPanel { get; set; }
    }

    public class RibbonPanelSource
    {
        public string AutomationName { get; set; }

        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonItem
    {
        public string AutomationName { get; set; }
    }
}
