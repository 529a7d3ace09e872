/*
 * Enables a command when the locker is free and SelectionModel.HaveNeededToResetNorms reports
 * norms needing a reset in the active document. The null check runs first, so Document is never
 * read without an open document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class HaveChangedNorms : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            return applicationData.ActiveUIDocument != null
                   && SelectionModel.HaveNeededToResetNorms(applicationData.ActiveUIDocument.Document);
        }
    }
}
