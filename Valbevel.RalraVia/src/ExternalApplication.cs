using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// The start class the host calls when it loads the plug-in. It holds the ribbon items that
    /// Tools.BuildUI hands over and the state the commands share.
    /// </summary>
    public class ExternalApplication : IExternalApplication
    {
        public static ExternalApplication Instance { get; private set; }

        /// <summary>
        /// The ribbon tab of the plug-in; every command's resources name it in _Ribbon_tab_name.
        /// </summary>
        public static string NormsTabName => "5D Смета";

        public static RibbonPanel ContextWarningPanel { get; set; }
        public static RibbonPanel ContextModePanel { get; set; }
        public static PulldownButton ChangeWarningPulldown { get; set; }
        public static PulldownButton ReexportWarningPulldown { get; set; }
        public static PushButton NormsExportWButton { get; set; }
        public static PushButton NormsPanelButton { get; set; }
        public static PushButton ExitViewModeButton { get; set; }
        public static PushButton NormsExportButton { get; set; }
        public static PushButton ElementsExportButton { get; set; }
        public static PushButton ElementsImportButton { get; set; }
        public static string ElementsExportButtonDbText { get; set; }
        public static string ElementsExportButtonFileText { get; set; }
        public static string ElementsImportButtonDbText { get; set; }
        public static string ElementsImportButtonFileText { get; set; }

        /// <summary>
        /// Id of the document whose elements the norms module works on; empty when it is not running.
        /// </summary>
        public static string DocumentIdModuleSetNorms { get; set; } = string.Empty;

        /// <summary>
        /// The selection last shown in view mode, restored by ViewModeSelectionResetCommand.
        /// </summary>
        public static ICollection<ElementId> ActiveSelectionInViewMode { get; set; }
        public static IList<Reference> ActiveReferenceSelectionInViewMode { get; set; }

        /// <summary>
        /// The updater that keeps the added, changed and updated flags of stored norms.
        /// </summary>
        public NormsUpdater Updater { get; private set; }

        /// <summary>
        /// The view model of the norms panel; the selection handler hands it the selected elements.
        /// </summary>
        private NormsPanelViewModel _normsPanelViewModel;

        /// <summary>
        /// Switches the export and import captions between database and file exchange; buttons
        /// not created yet are skipped.
        /// </summary>
        public static void UpdateButtonsCaptions(bool isDbInterop)
        {
            if (ElementsExportButton != null)
            {
                ElementsExportButton.ItemText = isDbInterop ? ElementsExportButtonDbText : ElementsExportButtonFileText;
            }

            if (ElementsImportButton != null)
            {
                ElementsImportButton.ItemText = isDbInterop ? ElementsImportButtonDbText : ElementsImportButtonFileText;
            }
        }

        /// <summary>
        /// Shows the warning panel with the pulldown of each warning the document has: elements
        /// that need norms set again or were added, or norms to export again. With no document
        /// all are hidden.
        /// </summary>
        public void UpdateUI(Document doc)
        {
            bool needNorms = doc != null && (SelectionModel.HaveNeededToResetNorms(doc) || SelectionModel.HaveAddedNorms(doc));
            bool needReExport = doc != null && doc.IsNeedReExport();
            // The ribbon items are missing when BuildUI failed at start-up.
            if (ChangeWarningPulldown != null)
            {
                ChangeWarningPulldown.Visible = needNorms;
            }

            if (ReexportWarningPulldown != null)
            {
                ReexportWarningPulldown.Visible = needReExport;
            }

            if (ContextWarningPanel != null)
            {
                ContextWarningPanel.Visible = needNorms || needReExport;
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            Instance = this;
            Logger.Info("ExternalApplication.OnStartup", "Запуск плагина");
            Updater = new NormsUpdater(application.ActiveAddInId);
            Updater.Register();
            try
            {
                Tools.BuildUI(application, Assembly.GetExecutingAssembly(), typeof(Properties.Resources));
                RegisterNormsPanel(application);
            }
            catch (Exception ex)
            {
                // The registry path helpers throw when the plug-in's key is missing.
                Logger.ErrorException("ExternalApplication.OnStartup", ex);
            }

            // The "Режим" panel has no buttons; view mode hides it too.
            if (ContextModePanel != null)
            {
                ContextModePanel.Visible = false;
            }

            UpdateUI(null);
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ViewActivated += OnViewActivated;
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            Logger.Info("ExternalApplication.OnShutdown", "Завершение работы плагина");
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application.ViewActivated -= OnViewActivated;
            application.SelectionChanged -= OnSelectionChanged;
            Updater?.Unregister();
            NormsManager.Instance.Dispose();
            return Result.Succeeded;
        }

        /// <summary>
        /// Brings the document's stored settings and norms to the current schemas; the norms are
        /// upgraded only when the settings could be.
        /// </summary>
        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                var upgrader = new NormsUpgrader(e.Document, Updater);
                if (upgrader.UpgradeSettings())
                {
                    upgrader.UpgradeNorms();
                }

                UpdateUI(e.Document);
            }
            catch (Exception ex)
            {
                // The category settings behind UpdateUI are found through the registry.
                Logger.ErrorException("ExternalApplication.OnDocumentOpened", ex);
            }
        }

        /// <summary>
        /// After each committed transaction: the warnings of that document, and the norms pane
        /// fed again from its selection.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                UpdateUI(e.GetDocument());
                // The pane is missing when its registration failed at start-up.
                if (_normsPanelViewModel != null)
                {
                    UpdateNormsPanel(e.GetDocument());
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("ExternalApplication.OnDocumentChanged", ex);
            }
        }

        /// <summary>
        /// A view of another document became active: the warnings are that document's.
        /// </summary>
        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                UpdateUI(e.Document);
            }
            catch (Exception ex)
            {
                Logger.ErrorException("ExternalApplication.OnViewActivated", ex);
            }
        }

        private void RegisterNormsPanel(UIControlledApplication application)
        {
            _normsPanelViewModel = new NormsPanelViewModel();
            application.RegisterDockablePane(NormsPanel.PaneId, NormsPanel.PaneName, new NormsPanel(_normsPanelViewModel));
            application.SelectionChanged += OnSelectionChanged;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNormsPanel(e.GetDocument());
        }

        /// <summary>
        /// Hands the panel the selected elements with norms, and for elements picked in a linked
        /// model the proxies their link instance keeps ("link instance UniqueId#element UniqueId").
        /// </summary>
        private void UpdateNormsPanel(Document doc)
        {
            var elements = new ObservableCollection<NormsElement>();
            var proxies = new List<NormsElementProxy>();
            foreach (Reference reference in new UIDocument(doc).Selection.GetReferences())
            {
                Element element = doc.GetElement(reference.ElementId);
                NormsElement normsElement = element?.GetNormsElement();
                if (reference.LinkedElementId == ElementId.InvalidElementId)
                {
                    if (normsElement?.HasNorms == true)
                        elements.Add(normsElement);
                }
                else if (element is RevitLinkInstance link)
                {
                    string id = link.UniqueId + "#" + link.GetLinkDocument()?.GetElement(reference.LinkedElementId)?.UniqueId;
                    NormsElementProxy proxy = normsElement?.GetNormsElementProxy()?.Elements.FirstOrDefault(p => p.Id == id);
                    if (proxy != null)
                        proxies.Add(proxy);
                }
            }

            _normsPanelViewModel.Update(elements.Count > 0 ? elements : null, proxies, doc);
        }
    }
}
