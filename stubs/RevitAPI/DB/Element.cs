// Stand-in for the host's API (in-memory): elements and their parameters and entities; element
// types, family instances, walls, groups, assemblies, levels, phases, project information and
// link instances.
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

        /// <summary>
        /// The stand-in puts no element in a group, an assembly or a view of its own: these ids
        /// are always the invalid id.
        /// </summary>
        public ElementId GroupId { get; } = ElementId.InvalidElementId;

        public ElementId AssemblyInstanceId { get; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; } = ElementId.InvalidElementId;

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
            return _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            Document.EnsureModifiable();
            var guid = entity.SchemaGUID;
            _entities.TryGetValue(guid, out var previous);
            _entities[guid] = entity.Copy();
            Document.NotifyModified(this, null, () => RestoreEntity(guid, previous));
        }

        public bool DeleteEntity(Schema schema)
        {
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

        /// <summary>
        /// The stand-in keeps no material quantities: no materials, no area, no volume.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            return new List<ElementId>();
        }

        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
        {
            return 0;
        }

        public double GetMaterialVolume(ElementId materialId)
        {
            return 0;
        }

        public static ChangeType GetChangeTypeElementAddition()
        {
            return ChangeType.ElementAddition;
        }

        public static ChangeType GetChangeTypeGeometry()
        {
            return ChangeType.Geometry;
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
    }

    public partial class ElementType : Element
    {
        internal ElementType()
        {
        }
    }

    /// <summary>
    /// The stand-in nests no instance in another, puts none in a room and gives none an MEP side.
    /// </summary>
    public partial class FamilyInstance : Element
    {
        internal FamilyInstance()
        {
        }

        public Element SuperComponent => null;

        public ICollection<ElementId> GetSubComponentIds()
        {
            return new List<ElementId>();
        }

        public Room Room => null;

        public Room FromRoom => null;

        public Room ToRoom => null;

        public Room get_Room(Phase phase)
        {
            return null;
        }

        public Room get_FromRoom(Phase phase)
        {
            return null;
        }

        public Room get_ToRoom(Phase phase)
        {
            return null;
        }

        public MEPModel MEPModel => null;
    }

    /// <summary>
    /// The MEP side of a family instance: the electrical systems it is connected to.
    /// </summary>
    public class MEPModel
    {
        internal MEPModel()
        {
        }

        public ISet<ElectricalSystem> GetElectricalSystems()
        {
            return new HashSet<ElectricalSystem>();
        }
    }

    /// <summary>
    /// The stand-in has no stacked walls.
    /// </summary>
    public partial class Wall : Element
    {
        internal Wall()
        {
        }

        public bool IsStackedWall => false;

        public IList<ElementId> GetStackedWallMemberIds()
        {
            return new List<ElementId>();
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
