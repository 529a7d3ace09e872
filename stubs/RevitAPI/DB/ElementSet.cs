// Stand-in for the host's API (in-memory): the set of elements handed to an external command.
namespace Autodesk.Revit.DB
{
    public class ElementSet
    {
    }
}
