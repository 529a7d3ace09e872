/*
 * Looks up the element once in the given document at construction and keeps its id with the family
 * and type names read through extension helpers, so later model changes are not reflected.
 */
using Autodesk.Revit.DB;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.VMProxy
{
    public class ElementDescription
    {
        public ElementDescription(ElementId elementId, Document doc)
        {
            ElementId = elementId;

            var el = doc.GetElement(elementId);
            FamilyName = el.GetFamilyName();
            TypeName = el.GetTypeName();
        }

        public ElementId ElementId { get; private set; }

        public string FamilyName { get; private set; }

        public string TypeName { get; private set; }
    }
}
