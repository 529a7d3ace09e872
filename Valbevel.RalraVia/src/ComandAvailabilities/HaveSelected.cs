/*
 * Enables a command only when the locker is free, a document is open and something is selected.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class HaveSelected : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            // An empty category set already means no selection. When the set is non-empty,
            // GetExistSelectionElementIds must still return at least one id, or the command stays
            // disabled.
            return applicationData.ActiveUIDocument != null && !selectedCategories.IsEmpty
                                                            && SelectionModel
                                                               .GetExistSelectionElementIds(applicationData
                                                                   .ActiveUIDocument).Count > 0;
        }
    }
}
