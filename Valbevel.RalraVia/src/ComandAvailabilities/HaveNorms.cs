/*
 * Enables a command when the locker is free and the active document holds any elements with norms.
 * The check covers the whole document regardless of the current selection, and short-circuiting
 * skips it when no document is open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class HaveNorms : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;
            
            return applicationData.ActiveUIDocument != null
                   && SelectionModel.HaveElementsNorms(applicationData.ActiveUIDocument.Document, false);
        }
    }
}
