/*
 * Decides whether Revit enables the norm-copy command. The command is off while
 * CommandAvailabilityLocker is locked, when no document is open, or when the document has no
 * elements with norms. Otherwise the result depends on the current selection.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ComandAvailabilities
{
    public class CanCopyNorms : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            if (CommandAvailabilityLocker.IsLocked)
                return false;

            if (applicationData.ActiveUIDocument == null)
                return false;

            var activeUiDocument = applicationData.ActiveUIDocument;
            var document = activeUiDocument.Document;

            if (!SelectionModel.HaveElementsNorms(document, false))
                return false;

            var ids = activeUiDocument.Selection.GetElementIds();
            // An empty selection enables the command. A single physical element enables it only if
            // that element has norms. Two or more selected elements, or one non-physical element,
            // fall through to false.
            switch (ids.Count)
            {
                case 0:
                    return true;
                case 1 when document.GetElement(ids.First()).IsPhysicalElement(false):
                    return SelectionModel.HaveElementsNorms(document, ids, false);
            }
            return false;
        }
    }
}
