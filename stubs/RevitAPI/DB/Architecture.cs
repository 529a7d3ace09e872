// Stand-in for the host's API (in-memory): rooms.
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : Element
    {
        internal Room()
        {
        }
    }
}
