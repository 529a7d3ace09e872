// Stand-in for the host's API (in-memory): the application (its open documents) and the
// application as an add-in sees it at startup (document events: opened, changed).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly List<Document> _documents = new List<Document>();

        public DocumentSet Documents => new DocumentSet(_documents);

        internal event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        internal event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        internal IList<Document> DocumentList => _documents;

        internal void RaiseDocumentOpened(Document document)
        {
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        }

        internal void RaiseDocumentChanged(Document document)
        {
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
        }
    }

    public class ControlledApplication
    {
        private readonly Application _application;

        internal ControlledApplication(Application application)
        {
            _application = application;
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add
            {
                _application.DocumentOpened += value;
            }
            remove
            {
                _application.DocumentOpened -= value;
            }
        }

        /// <summary>
        /// Raised after each committed transaction of an open document.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add
            {
                _application.DocumentChanged += value;
            }
            remove
            {
                _application.DocumentChanged -= value;
            }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;

        internal DocumentChangedEventArgs(Document document)
        {
            _document = document;
        }

        public Document GetDocument()
        {
            return _document;
        }
    }
}
