// Stand-in for the host's API (in-memory): MEP systems and the curves (ducts, pipes, conduits),
// which in the stand-in belong to no system.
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

        /// <summary>
        /// The system the curve belongs to; null, as the stand-in's curves belong to none.
        /// </summary>
        public MEPSystem MEPSystem => null;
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
