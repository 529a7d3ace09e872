/*
 * Enables a command when the locker is free, a document is open, and either something is selected
 * or SelectionModel reports the document in isolation mode.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class IsSelectionMode : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;
            
            // The null-conditional makes a null application object disable the command instead of
            // throwing.
            var activeUiDocument = applicationData?.ActiveUIDocument;
            if (activeUiDocument != null)
            {
                if (!selectedCategories.IsEmpty || SelectionModel.IsIsolationMode(activeUiDocument.Document))
                    return true;
            }
            return false;
        }
    }
}
