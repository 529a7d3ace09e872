// Stand-in for the host's API (in-memory): dynamic model updaters. A committed transaction hands
// each registered, enabled updater the added and modified elements that match its triggers.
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
            _addInId = addInId;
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
    /// The kind of change a trigger reacts to: an addition, or a change of geometry.
    /// </summary>
    public class ChangeType
    {
        private enum Kind
        {
            Addition,
            Geometry
        }

        private readonly Kind _kind;

        private ChangeType(Kind kind)
        {
            _kind = kind;
        }

        /// <summary>
        /// In the host, add-ins get these change types from Element.GetChangeTypeElementAddition
        /// and Element.GetChangeTypeGeometry; here they are internal properties that add-in code
        /// cannot reach.
        /// </summary>
        internal static ChangeType ElementAddition { get; } = new ChangeType(Kind.Addition);

        /// <summary>
        /// The stand-in keeps no geometry: a change of any parameter value stands for a change of
        /// the element's shape, while storage entities alone do not count.
        /// </summary>
        internal static ChangeType Geometry { get; } = new ChangeType(Kind.Geometry);

        internal bool MatchesAddition => _kind == Kind.Addition;

        internal bool MatchesModification(ChangeLog log, ElementId elementId)
        {
            return _kind == Kind.Geometry && log.WasAnyParameterChanged(elementId);
        }
    }

    public enum ChangePriority
    {
        FloorsRoofsStructuralWalls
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
        private readonly List<ElementId> _added;
        private readonly List<ElementId> _modified;

        internal UpdaterData(Document document, List<ElementId> added, List<ElementId> modified)
        {
            _document = document;
            _added = added;
            _modified = modified;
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
    }

    public static class UpdaterRegistry
    {
        private static readonly List<Registration> _registrations = new List<Registration>();

        public static void RegisterUpdater(IUpdater updater)
        {
            // Registering the same updater id twice adds a second entry here, so a matching
            // updater runs twice per commit; the host throws on a duplicate registration instead.
            _registrations.Add(new Registration(updater, updater.GetUpdaterId()));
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
            if (added.Count == 0 && modified.Count == 0)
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
                if (addedIds.Count == 0 && modifiedIds.Count == 0)
                {
                    continue;
                }
                registration.Updater.Execute(new UpdaterData(document, addedIds, modifiedIds));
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
