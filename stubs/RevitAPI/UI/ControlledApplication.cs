// Stand-in for the host's API (in-memory): the UI application as an external application sees it
// at startup - ribbon tabs and panels, dockable panes, application events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;

        public ControlledApplication ControlledApplication { get; }

        public AddInId ActiveAddInId { get; }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add
            {
                _uiApplication.SelectionChanged += value;
            }
            remove
            {
                _uiApplication.SelectionChanged -= value;
            }
        }

        /// <summary>
        /// Raised when a view of another document becomes active.
        /// </summary>
        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add
            {
                _uiApplication.ViewActivated += value;
            }
            remove
            {
                _uiApplication.ViewActivated -= value;
            }
        }

        /// <summary>
        /// Throws when a tab of that name already exists.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
            if (FindTab(tabName) != null)
            {
                throw new Exceptions.ArgumentException("A tab with this name already exists.", nameof(tabName));
            }
            ComponentManager.Ribbon.Tabs.Add(new RibbonTab { AutomationName = tabName });
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var tab = GetTab(tabName);
            var windowsPanel = new Windows.RibbonPanel
            {
                Source = new RibbonPanelSource { AutomationName = panelName }
            };
            tab.Panels.Add(windowsPanel);
            var panel = new RibbonPanel(panelName, windowsPanel);
            windowsPanel.RevitPanel = panel;
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            return GetTab(tabName).Panels.Select(p => p.RevitPanel).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Registers the pane; the provider sets it up at once.
        /// </summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            _uiApplication.RegisterDockablePane(id, provider);
        }

        private static RibbonTab FindTab(string tabName)
        {
            return ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.AutomationName == tabName);
        }

        private static RibbonTab GetTab(string tabName)
        {
            return ComponentManager.Ribbon.Tabs.First(t => t.AutomationName == tabName);
        }
    }
}
