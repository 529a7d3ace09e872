/*
 * Holds a snapshot of a Revit element for warning lists: its id, its unique id and a display name
 * made of category, family and type.
 */
using Autodesk.Revit.DB;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Model
{
	public class WarningElement
	{
		public WarningElement(Element element)
		{
			Id = element.Id;
			UniqueId = element.UniqueId;
			string categoryName = element.Category.FullName();
			string familyName = element.GetFamilyName();
			string typeName = element.GetTypeName();
			// If the three helpers return A, B and C, Name is "A: B: C" and Description is "A: B:
			// C: " followed by the unique id.
			Name = $"{categoryName}: {familyName}: {typeName}";
		}

		public ElementId Id { get; private set; }
		public string UniqueId { get; private set; }
		public string Name { get; private set; }
		public string Description => Name + ": " + UniqueId;
	}
}
