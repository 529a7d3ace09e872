// Stand-in for the host's API (in-memory): MEP systems and the curves (ducts, pipes, conduits)
// that belong to them.
namespace Autodesk.Revit.DB
{
    public partial class MEPSystem : Element
    {
        internal MEPSystem()
        {
        }
    }

    public partial class MEPCurve : Element
    {
        internal MEPCurve()
        {
        }

        internal ElementId SystemId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The system the curve belongs to, or null.
        /// </summary>
        public MEPSystem MEPSystem => Document.GetElement(SystemId) as MEPSystem;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalSystem : MEPSystem
    {
        internal ElectricalSystem()
        {
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class MechanicalSystem : MEPSystem
    {
        internal MechanicalSystem()
        {
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipingSystem : MEPSystem
    {
        internal PipingSystem()
        {
        }
    }
}
