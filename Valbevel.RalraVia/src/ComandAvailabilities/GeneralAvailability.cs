/*
 * Enables a command whenever CommandAvailabilityLocker is not locked and Revit has an active
 * document; no selection or element check is made.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class GeneralAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            if (applicationData.ActiveUIDocument == null)
                return false;

            return true;
        }
    }
}
