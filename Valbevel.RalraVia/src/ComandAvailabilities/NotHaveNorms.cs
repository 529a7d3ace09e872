/*
 * Enables a command when the locker is free and SelectionModel.HaveElementsWithoutNorms finds
 * elements without norms in the active document. With no open document it returns false before
 * Document is read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class NotHaveNorms : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            return applicationData.ActiveUIDocument != null
                   && SelectionModel.HaveElementsWithoutNorms(applicationData.ActiveUIDocument.Document);
        }
    }
}
