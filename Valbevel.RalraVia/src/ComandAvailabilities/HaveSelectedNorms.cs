/*
 * Enables a command when the current selection contains physical elements that carry norms.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class HaveSelectedNorms : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            if (applicationData.ActiveUIDocument != null && !selectedCategories.IsEmpty)
            {
                var document = applicationData.ActiveUIDocument.Document;
                var selectionIds = applicationData.ActiveUIDocument.Selection.GetElementIds();
                // Only the physical elements among the selected ids are kept; for example, three
                // selected ids of which one is physical reduce to that single id. With none left,
                // the command is disabled before any norm lookup.
                var filteredIds = SelectionModel.FilterPhysicalElementIds(document, selectionIds);
                if (filteredIds.Count == 0)
                    return false;
                
                // Checks only the filtered ids, so non-physical items in the selection cannot
                // change the result.
                return SelectionModel.HaveElementsNorms(document, filteredIds, false);
            }
            return false;
        }
    }
}
