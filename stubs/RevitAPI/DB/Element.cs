// Stand-in for the host's API (in-memory): elements and their parameters, entities and material
// quantities; element types, family instances, walls, groups, assemblies, levels, phases,
// project information and link instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        private readonly List<MaterialQuantity> _materialQuantities = new List<MaterialQuantity>();
        private bool _isValid;

        internal Element()
        {
        }

        public Document Document { get; private set; }

        public ElementId Id { get; private set; } = ElementId.InvalidElementId;

        public string UniqueId { get; private set; }

        public string Name { get; internal set; } = string.Empty;

        public Category Category { get; internal set; }

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public bool IsValidObject => _isValid;

        public ParameterSet Parameters => new ParameterSet(_parameters);

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return _parameters.FirstOrDefault(p => !p.IsShared && p.Id.Value == (long)parameterId);
        }

        public Parameter get_Parameter(Guid guid)
        {
            return _parameters.FirstOrDefault(p => p.SharedGuid == guid);
        }

        public Parameter LookupParameter(string name)
        {
            return _parameters.FirstOrDefault(p => p.Definition.Name == name);
        }

        /// <summary>
        /// The id of the element's type, read from its type parameter.
        /// </summary>
        public ElementId GetTypeId()
        {
            return get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// A copy of the element's entity of the schema, or an invalid entity when it has none.
        /// </summary>
        public Entity GetEntity(Schema schema)
        {
            if (schema == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(schema));
            }
            return _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(entity));
            }
            if (!entity.IsValid())
            {
                throw new Exceptions.ArgumentException("The entity is not valid.", nameof(entity));
            }
            Document.EnsureModifiable();
            var guid = entity.SchemaGUID;
            _entities.TryGetValue(guid, out var previous);
            _entities[guid] = entity.Copy();
            Document.NotifyModified(this, null, () => RestoreEntity(guid, previous));
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(schema));
            }
            Document.EnsureModifiable();
            var guid = schema.GUID;
            if (!_entities.TryGetValue(guid, out var previous))
            {
                return false;
            }
            _entities.Remove(guid);
            Document.NotifyModified(this, null, () => RestoreEntity(guid, previous));
            return true;
        }

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            return _materialQuantities.Where(q => q.Painted == returnPaintMaterials).Select(q => q.MaterialId).ToList();
        }

        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
        {
            return _materialQuantities.Where(q => q.Painted == usePaintMaterial && q.MaterialId == materialId).Sum(q => q.Area);
        }

        public double GetMaterialVolume(ElementId materialId)
        {
            return _materialQuantities.Where(q => !q.Painted && q.MaterialId == materialId).Sum(q => q.Volume);
        }

        public static ChangeType GetChangeTypeAny()
        {
            return ChangeType.Any;
        }

        public static ChangeType GetChangeTypeElementAddition()
        {
            return ChangeType.ElementAddition;
        }

        public static ChangeType GetChangeTypeElementDeletion()
        {
            return ChangeType.ElementDeletion;
        }

        public static ChangeType GetChangeTypeGeometry()
        {
            return ChangeType.Geometry;
        }

        public static ChangeType GetChangeTypeParameter(ElementId parameterId)
        {
            return ChangeType.ForParameter(parameterId);
        }

        public static ChangeType GetChangeTypeParameter(Parameter parameter)
        {
            return ChangeType.ForParameter(parameter.Id);
        }

        internal bool HasEntity(Guid schemaGuid)
        {
            return _entities.ContainsKey(schemaGuid);
        }

        internal IEnumerable<Parameter> ParameterList => _parameters;

        internal void Attach(Document document, ElementId id, string uniqueId)
        {
            Document = document;
            Id = id;
            UniqueId = uniqueId;
            _isValid = true;
        }

        internal void SetValid(bool isValid)
        {
            _isValid = isValid;
        }

        internal Parameter AddParameterInternal(Parameter parameter)
        {
            _parameters.RemoveAll(p => p.Id == parameter.Id);
            _parameters.Add(parameter);
            return parameter;
        }

        internal void AddMaterialQuantityInternal(ElementId materialId, bool painted, double area, double volume)
        {
            _materialQuantities.Add(new MaterialQuantity { MaterialId = materialId, Painted = painted, Area = area, Volume = volume });
        }

        private void RestoreEntity(Guid guid, Entity previous)
        {
            if (previous == null)
            {
                _entities.Remove(guid);
            }
            else
            {
                _entities[guid] = previous;
            }
        }

        private sealed class MaterialQuantity
        {
            public ElementId MaterialId;
            public bool Painted;
            public double Area;
            public double Volume;
        }
    }

    public partial class ElementType : Element
    {
        internal ElementType()
        {
        }
    }

    public partial class FamilyInstance : Element
    {
        private readonly Dictionary<ElementId, Room> _rooms = new Dictionary<ElementId, Room>();
        private readonly Dictionary<ElementId, Room> _fromRooms = new Dictionary<ElementId, Room>();
        private readonly Dictionary<ElementId, Room> _toRooms = new Dictionary<ElementId, Room>();
        private MEPModel _mepModel;

        internal FamilyInstance()
        {
        }

        internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;

        public Element SuperComponent => Document.GetElement(SuperComponentId);

        public ICollection<ElementId> GetSubComponentIds()
        {
            return Document.ElementsInternal.OfType<FamilyInstance>()
                           .Where(e => e.SuperComponentId == Id)
                           .Select(e => e.Id)
                           .ToList();
        }

        /// <summary>
        /// The room in the last phase of the project.
        /// </summary>
        public Room Room => get_Room(LastPhase);

        public Room FromRoom => get_FromRoom(LastPhase);

        public Room ToRoom => get_ToRoom(LastPhase);

        public Room get_Room(Phase phase)
        {
            return RoomIn(_rooms, phase);
        }

        public Room get_FromRoom(Phase phase)
        {
            return RoomIn(_fromRooms, phase);
        }

        public Room get_ToRoom(Phase phase)
        {
            return RoomIn(_toRooms, phase);
        }

        public MEPModel MEPModel => _mepModel;

        private Phase LastPhase => Document.Phases.Cast<Phase>().LastOrDefault();

        private static Room RoomIn(Dictionary<ElementId, Room> rooms, Phase phase)
        {
            if (phase == null)
            {
                return null;
            }
            return rooms.TryGetValue(phase.Id, out var room) && room.IsValidObject ? room : null;
        }
    }

    /// <summary>
    /// The MEP side of a family instance: the electrical systems it is connected to.
    /// </summary>
    public class MEPModel
    {
        private readonly FamilyInstance _owner;
        private readonly List<ElementId> _electricalSystemIds = new List<ElementId>();

        internal MEPModel(FamilyInstance owner)
        {
            _owner = owner;
        }

        public ISet<ElectricalSystem> GetElectricalSystems()
        {
            return new HashSet<ElectricalSystem>(_electricalSystemIds.Select(id => _owner.Document.GetElement(id)).OfType<ElectricalSystem>());
        }

        internal void AddElectricalSystemId(ElementId id)
        {
            _electricalSystemIds.Add(id);
        }
    }

    public partial class Wall : Element
    {
        internal Wall()
        {
        }

        internal ElementId StackedWallOwnerId { get; set; } = ElementId.InvalidElementId;

        public bool IsStackedWall => GetStackedWallMemberIds().Count > 0;

        public IList<ElementId> GetStackedWallMemberIds()
        {
            return Document.ElementsInternal.OfType<Wall>()
                           .Where(w => w.StackedWallOwnerId == Id)
                           .Select(w => w.Id)
                           .ToList();
        }
    }

    public partial class Group : Element
    {
        internal Group()
        {
        }

        public IList<ElementId> GetMemberIds()
        {
            return Document.ElementsInternal.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();
        }
    }

    public partial class AssemblyInstance : Element
    {
        internal AssemblyInstance()
        {
        }

        public ICollection<ElementId> GetMemberIds()
        {
            return Document.ElementsInternal.Where(e => e.AssemblyInstanceId == Id).Select(e => e.Id).ToList();
        }
    }

    public partial class Level : Element
    {
        internal Level()
        {
        }

        /// <summary>
        /// In internal units (feet).
        /// </summary>
        public double Elevation { get; internal set; }
    }

    public partial class Phase : Element
    {
        internal Phase()
        {
        }
    }

    /// <summary>
    /// The phases of a project, in their order.
    /// </summary>
    public class PhaseArray : IEnumerable
    {
        private readonly Document _document;

        internal PhaseArray(Document document)
        {
            _document = document;
        }

        public IEnumerator GetEnumerator()
        {
            return _document.ElementsInternal.OfType<Phase>().ToList().GetEnumerator();
        }
    }

    public partial class ProjectInfo : Element
    {
        internal ProjectInfo()
        {
        }
    }

    public partial class RevitLinkInstance : Element
    {
        internal RevitLinkInstance()
        {
        }

        internal Document LinkDocument { get; set; }

        /// <summary>
        /// Null while the link is unloaded.
        /// </summary>
        public Document GetLinkDocument()
        {
            return LinkDocument;
        }
    }
}
