/*
 * Enables export when the locker is free, a document is open and at least one element id is found
 * to export.
 */
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class CanExportElements : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            if (applicationData.ActiveUIDocument == null)
                return false;

            var document = applicationData.ActiveUIDocument.Document;
            
            // An empty category set means nothing is selected, so every physical element in the
            // document is counted. Otherwise only the ids returned for the current selection
            // count, and zero of them disables export.
            return (selectedCategories.IsEmpty
                       ? SelectionModel.SelectAllPhysicalElementIds(document, false)
                       : SelectionModel.GetExistSelectionElementIds(applicationData.ActiveUIDocument)).Count()
                   > 0;
        }
    }
}
