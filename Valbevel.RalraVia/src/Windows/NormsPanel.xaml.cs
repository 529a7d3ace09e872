/*
 * Revit dockable pane that shows the norms view model. SetupDockablePane gives Revit this control
 * as the pane's content and places it as a tab behind the built-in Properties palette. PaneId
 * creates a new DockablePaneId on each call, always from the same GUID, and PaneName supplies the
 * pane's title.
 */
using Autodesk.Revit.UI;
using Valbevel.RalraVia.ViewModels;
using System;
using System.Windows.Controls;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для NormsPanel.xaml
    /// </summary>
    public partial class NormsPanel : UserControl, IDockablePaneProvider
    {

        public NormsPanel(NormsPanelViewModel vm)
        {
            this.InitializeComponent();

            this.DataContext = vm;
        }

        #region IDockablePaneProvider

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;

            data.InitialState.DockPosition = DockPosition.Tabbed;
            data.InitialState.TabBehind = DockablePanes.BuiltInDockablePanes.PropertiesPalette;
        }

        /// <summary>
        /// уникальный идентификатор Panel
        /// </summary>
        public static DockablePaneId PaneId { get { return new DockablePaneId(new Guid("50D26814-031E-4D86-A2A9-8A41187CCF68")); } }

        /// <summary>
        /// Имя панели
        /// </summary>
        public static string PaneName { get { return "Сметные нормы"; } }

        #endregion
    }
}
