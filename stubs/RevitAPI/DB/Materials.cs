// Stand-in for the host's API (in-memory): materials, layered (compound) structures of host types.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment
    {
        Structure,
        Substrate,
        Insulation,
        Finish1,
        Finish2,
        Membrane,
        StructuralDeck
    }

    public partial class Material : Element
    {
        internal Material()
        {
        }
    }

    /// <summary>
    /// The type of a layered host element (wall, floor, roof ...).
    /// </summary>
    public partial class HostObjAttributes : ElementType
    {
        private CompoundStructure _compoundStructure;

        internal HostObjAttributes()
        {
        }

        /// <summary>
        /// A copy of the type's layers, or null when it has none.
        /// </summary>
        public CompoundStructure GetCompoundStructure()
        {
            return _compoundStructure?.Copy();
        }
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;

        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            _layers = layers.ToList();
        }

        public IList<CompoundStructureLayer> GetLayers()
        {
            return _layers.Select(l => l.Copy()).ToList();
        }

        internal CompoundStructure Copy()
        {
            return new CompoundStructure(_layers.Select(l => l.Copy()));
        }
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public int LayerId { get; internal set; }

        /// <summary>
        /// In internal units (feet).
        /// </summary>
        public double Width { get; }

        public MaterialFunctionAssignment Function { get; }

        public ElementId MaterialId { get; }

        internal CompoundStructureLayer Copy()
        {
            return (CompoundStructureLayer)MemberwiseClone();
        }
    }
}
