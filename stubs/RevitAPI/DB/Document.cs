// Stand-in for the host's API (in-memory): the document, which holds the elements (by id and by
// UniqueId), the categories, the units, and the change log of the open transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// The id of the project information element, as the add-in states it.
        /// </summary>
        internal static readonly ElementId ProjectInformationId = new ElementId(-16L);

        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<ElementId, Element> _elementsById = new Dictionary<ElementId, Element>();
        private readonly Dictionary<string, Element> _elementsByUniqueId = new Dictionary<string, Element>(StringComparer.Ordinal);
        private readonly Units _units = new Units();
        private long _nextId = 1;

        public string Title { get; }

        public string PathName { get; }

        public Settings Settings { get; } = new Settings();

        public ProjectInfo ProjectInformation { get; }

        public PhaseArray Phases { get; }

        public View ActiveView { get; internal set; }

        /// <summary>
        /// True while a transaction is open.
        /// </summary>
        public bool IsModifiable => OpenTransaction != null;

        public Element GetElement(ElementId id)
        {
            if (id is null)
            {
                return null;
            }
            return _elementsById.TryGetValue(id, out var element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            if (uniqueId is null)
            {
                return null;
            }
            return _elementsByUniqueId.TryGetValue(uniqueId, out var element) ? element : null;
        }

        public Element GetElement(Reference reference)
        {
            return reference == null ? null : GetElement(reference.ElementId);
        }

        public Units GetUnits()
        {
            return _units;
        }

        #region Stand-in internals

        internal Guid DocumentGuid { get; } = Guid.NewGuid();

        internal Transaction OpenTransaction { get; set; }

        internal List<TransactionGroup> OpenGroups { get; } = new List<TransactionGroup>();

        internal IEnumerable<Element> ElementsInternal => _elements;

        /// <summary>
        /// The UI selection of the document.
        /// </summary>
        internal List<Reference> SelectedReferences { get; set; } = new List<Reference>();

        internal void EnsureModifiable()
        {
            if (!IsModifiable)
            {
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            }
        }

        /// <summary>
        /// Puts the element into the document; inside a transaction this is an addition that the
        /// transaction can undo and the updaters see.
        /// </summary>
        internal T AddElementInternal<T>(T element, Category category, string name) where T : Element
        {
            var id = new ElementId(_nextId++);
            return AddElementWithId(element, id, category, name);
        }

        internal T AddElementWithId<T>(T element, ElementId id, Category category, string name) where T : Element
        {
            var uniqueId = Guid.NewGuid().ToString("D") + "-" + (id.Value & 0xFFFFFFFFL).ToString("x8");
            element.Attach(this, id, uniqueId);
            element.Category = category;
            element.Name = name ?? string.Empty;
            Insert(element);
            OpenTransaction?.Log.RecordAdded(element, () => Remove(element));
            return element;
        }

        internal void NotifyModified(Element element, ElementId parameterId, Action undo)
        {
            OpenTransaction?.Log.RecordModified(element, parameterId, undo);
        }

        private void Insert(Element element)
        {
            _elements.Add(element);
            _elementsById[element.Id] = element;
            _elementsByUniqueId[element.UniqueId] = element;
            element.SetValid(true);
        }

        private void Remove(Element element)
        {
            _elements.Remove(element);
            _elementsById.Remove(element.Id);
            _elementsByUniqueId.Remove(element.UniqueId);
            element.SetValid(false);
        }

        #endregion
    }

    /// <summary>
    /// The documents open in the application.
    /// </summary>
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _documents;

        internal DocumentSet(IEnumerable<Document> documents)
        {
            _documents = documents.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _documents.GetEnumerator();
        }
    }
}
