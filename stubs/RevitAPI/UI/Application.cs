// Stand-in for the host's API (in-memory): the UI application and documents, external commands,
// command availability, external applications and external events, task dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public partial class ExternalCommandData
    {
        public UIApplication Application { get; }
    }

    /// <summary>
    /// The running application as the UI sees it: its documents, the active one, its events.
    /// </summary>
    public partial class UIApplication
    {
        private readonly Dictionary<Document, UIDocument> _uiDocuments = new Dictionary<Document, UIDocument>();
        private readonly Dictionary<DockablePaneId, DockablePane> _dockablePanes = new Dictionary<DockablePaneId, DockablePane>();

        public ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>
        /// The stand-in has no main window: IntPtr.Zero.
        /// </summary>
        public IntPtr MainWindowHandle { get; }

        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>
        /// Makes the open document of that path the active one.
        /// </summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var document = Application.DocumentList.First(d => !string.IsNullOrEmpty(d.PathName)
                                                               && string.Equals(d.PathName, fileName, StringComparison.OrdinalIgnoreCase));
            Activate(GetUIDocument(document));
            return ActiveUIDocument;
        }

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!_dockablePanes.TryGetValue(id, out var pane))
            {
                throw new Exceptions.InvalidOperationException("No dockable pane with this id is registered.");
            }
            return pane;
        }

        internal static UIApplication Current { get; private set; }

        internal event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        internal event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>
        /// Makes the document the active one; a view of another document raises ViewActivated.
        /// </summary>
        internal void Activate(UIDocument uiDocument)
        {
            var previous = ActiveUIDocument;
            ActiveUIDocument = uiDocument;
            if (previous?.Document != uiDocument.Document)
            {
                ViewActivated?.Invoke(this, new ViewActivatedEventArgs(uiDocument.Document));
            }
        }

        internal DockablePaneProviderData RegisterDockablePane(DockablePaneId id, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _dockablePanes[id] = new DockablePane(true);
            return data;
        }

        internal void RaiseSelectionChanged(Document document)
        {
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(document));
        }

        internal UIDocument GetUIDocument(Document document)
        {
            if (!_uiDocuments.TryGetValue(document, out var uiDocument))
            {
                uiDocument = new UIDocument(this, document);
                _uiDocuments[document] = uiDocument;
            }
            return uiDocument;
        }
    }

    /// <summary>
    /// A document as the UI shows it. The selection is the document's, whichever UIDocument
    /// reaches it.
    /// </summary>
    public partial class UIDocument
    {
        public UIDocument(Document document)
            : this(UIApplication.Current, document)
        {
        }

        internal UIDocument(UIApplication application, Document document)
        {
            Application = application;
            Document = document;
            Selection = new Selection.Selection(this);
        }

        public UIApplication Application { get; }

        public Document Document { get; }

        public Selection.Selection Selection { get; }

        public View ActiveView => Document.ActiveView;

        /// <summary>
        /// Zooms to the elements; the stand-in has no screen and does nothing.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Denied
    }

    /// <summary>
    /// Runs a handler in the API context. The stand-in runs it at once, in the thread that raises
    /// the event, with the current UI application.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            var handler = _handler;
            var application = UIApplication.Current;
            if (handler == null || application == null)
            {
                return ExternalEventRequest.Denied;
            }
            handler.Execute(application);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _handler = null;
        }
    }

    public enum TaskDialogResult
    {
        Close
    }

    /// <summary>
    /// The stand-in has no screen; a shown dialog is written to the console.
    /// </summary>
    public static partial class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs()
        {
        }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document)
        {
            Document = document;
        }

        /// <summary>
        /// The document of the activated view.
        /// </summary>
        public Document Document { get; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly Document _document;

        internal SelectionChangedEventArgs(Document document)
        {
            _document = document;
        }

        public Document GetDocument()
        {
            return _document;
        }
    }
}
