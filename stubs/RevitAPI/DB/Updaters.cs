// Stand-in for the host's API (in-memory): dynamic model updaters. A committed transaction hands
// each registered, enabled updater the added, modified and deleted elements that match its triggers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        private readonly Guid _guid;

        public AddInId(Guid guid)
        {
            _guid = guid;
        }

        public Guid GetGUID()
        {
            return _guid;
        }
    }

    public class UpdaterId : IEquatable<UpdaterId>
    {
        private readonly AddInId _addInId;
        private readonly Guid _guid;

        public UpdaterId(AddInId addInId, Guid updaterGuid)
        {
            _addInId = addInId ?? throw new Exceptions.ArgumentNullException(nameof(addInId));
            _guid = updaterGuid;
        }

        public Guid GetGUID()
        {
            return _guid;
        }

        public bool Equals(UpdaterId other)
        {
            return !(other is null) && other._guid == _guid && other._addInId.GetGUID() == _addInId.GetGUID();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UpdaterId);
        }

        public override int GetHashCode()
        {
            return _guid.GetHashCode() ^ _addInId.GetGUID().GetHashCode();
        }
    }

    /// <summary>
    /// The kind of change a trigger reacts to: any change, an addition, a deletion, or a change of
    /// one parameter.
    /// </summary>
    public class ChangeType
    {
        private enum Kind
        {
            Any,
            Addition,
            Deletion,
            Parameter,
            Geometry
        }

        private readonly Kind _kind;
        private readonly ElementId _parameterId;

        private ChangeType(Kind kind, ElementId parameterId)
        {
            _kind = kind;
            _parameterId = parameterId;
        }

        internal static ChangeType Any { get; } = new ChangeType(Kind.Any, null);

        internal static ChangeType ElementAddition { get; } = new ChangeType(Kind.Addition, null);

        internal static ChangeType ElementDeletion { get; } = new ChangeType(Kind.Deletion, null);

        /// <summary>
        /// The stand-in keeps no geometry: a change of any parameter value stands for a change of
        /// the element's shape, while storage entities alone do not count.
        /// </summary>
        internal static ChangeType Geometry { get; } = new ChangeType(Kind.Geometry, null);

        internal static ChangeType ForParameter(ElementId parameterId)
        {
            return new ChangeType(Kind.Parameter, parameterId ?? throw new Exceptions.ArgumentNullException(nameof(parameterId)));
        }

        internal bool MatchesAddition => _kind == Kind.Any || _kind == Kind.Addition;

        internal bool MatchesDeletion => _kind == Kind.Any || _kind == Kind.Deletion;

        internal bool MatchesModification(ChangeLog log, ElementId elementId)
        {
            return _kind == Kind.Any || (_kind == Kind.Parameter && log.WasParameterChanged(elementId, _parameterId))
                   || (_kind == Kind.Geometry && log.WasAnyParameterChanged(elementId));
        }

        internal bool SameAs(ChangeType other)
        {
            return _kind == other._kind && _parameterId == other._parameterId;
        }
    }

    public enum ChangePriority
    {
        Annotations,
        FloorsRoofsStructuralWalls,
        MEPFixtures,
        Structure,
        Views
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        UpdaterId GetUpdaterId();

        ChangePriority GetChangePriority();

        string GetUpdaterName();

        string GetAdditionalInformation();
    }

    /// <summary>
    /// What an updater is told about the transaction being committed.
    /// </summary>
    public class UpdaterData
    {
        private readonly Document _document;
        private readonly ChangeLog _log;
        private readonly List<ElementId> _added;
        private readonly List<ElementId> _modified;
        private readonly List<ElementId> _deleted;
        private readonly List<(ElementFilter Filter, ChangeType ChangeType)> _triggers;

        internal UpdaterData(Document document, ChangeLog log, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted,
                             List<(ElementFilter, ChangeType)> triggers)
        {
            _document = document;
            _log = log;
            _added = added;
            _modified = modified;
            _deleted = deleted;
            _triggers = triggers;
        }

        public Document GetDocument()
        {
            return _document;
        }

        public ICollection<ElementId> GetAddedElementIds()
        {
            return _added.ToList();
        }

        public ICollection<ElementId> GetModifiedElementIds()
        {
            return _modified.ToList();
        }

        public ICollection<ElementId> GetDeletedElementIds()
        {
            return _deleted.ToList();
        }

        /// <summary>
        /// Whether a trigger of this change type fired for the element.
        /// </summary>
        public bool IsChangeTriggered(ElementId id, ChangeType type)
        {
            if (type == null || !_triggers.Any(t => t.ChangeType.SameAs(type)))
            {
                return false;
            }
            if (_added.Contains(id))
            {
                return type.MatchesAddition;
            }
            if (_deleted.Contains(id))
            {
                return type.MatchesDeletion;
            }
            return _modified.Contains(id) && type.MatchesModification(_log, id);
        }
    }

    public static class UpdaterRegistry
    {
        private static readonly List<Registration> _registrations = new List<Registration>();

        public static void RegisterUpdater(IUpdater updater)
        {
            RegisterUpdater(updater, false);
        }

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            if (updater == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(updater));
            }
            var id = updater.GetUpdaterId();
            if (IsUpdaterRegistered(id))
            {
                throw new Exceptions.ArgumentException("An updater with this id is already registered.", nameof(updater));
            }
            _registrations.Add(new Registration(updater, id));
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            return Find(id) != null;
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            _registrations.Remove(Get(id));
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (filter == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(filter));
            }
            if (change == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(change));
            }
            Get(id).Triggers.Add((filter, change));
        }

        public static void EnableUpdater(UpdaterId id)
        {
            Get(id).IsEnabled = true;
        }

        public static void DisableUpdater(UpdaterId id)
        {
            Get(id).IsEnabled = false;
        }

        /// <summary>
        /// Called by Commit, inside the transaction: each enabled updater with matching changes runs
        /// once, in order of registration. What the updaters change does not trigger updaters again.
        /// </summary>
        internal static void RunUpdaters(Document document, ChangeLog log)
        {
            var added = log.Added;
            var modified = log.Modified;
            var deleted = log.Deleted;
            if (added.Count == 0 && modified.Count == 0 && deleted.Count == 0)
            {
                return;
            }
            foreach (var registration in _registrations.ToList())
            {
                if (!registration.IsEnabled || registration.Triggers.Count == 0)
                {
                    continue;
                }
                var triggers = registration.Triggers.ToList();
                var addedIds = added.Where(e => triggers.Any(t => t.ChangeType.MatchesAddition && t.Filter.Passes(e)))
                                    .Select(e => e.Id).ToList();
                var modifiedIds = modified.Where(e => triggers.Any(t => t.ChangeType.MatchesModification(log, e.Id) && t.Filter.Passes(e)))
                                          .Select(e => e.Id).ToList();
                var deletedIds = deleted.Where(e => triggers.Any(t => t.ChangeType.MatchesDeletion && t.Filter.Passes(e)))
                                        .Select(e => e.Id).ToList();
                if (addedIds.Count == 0 && modifiedIds.Count == 0 && deletedIds.Count == 0)
                {
                    continue;
                }
                registration.Updater.Execute(new UpdaterData(document, log, addedIds, modifiedIds, deletedIds, triggers));
            }
        }

        private static Registration Find(UpdaterId id)
        {
            return _registrations.FirstOrDefault(r => r.Id.Equals(id));
        }

        private static Registration Get(UpdaterId id)
        {
            return Find(id) ?? throw new Exceptions.ArgumentException("No updater with this id is registered.", nameof(id));
        }

        private sealed class Registration
        {
            public Registration(IUpdater updater, UpdaterId id)
            {
                Updater = updater;
                Id = id;
            }

            public IUpdater Updater { get; }

            public UpdaterId Id { get; }

            public bool IsEnabled { get; set; } = true;

            public List<(ElementFilter Filter, ChangeType ChangeType)> Triggers { get; } = new List<(ElementFilter, ChangeType)>();
        }
    }
}
