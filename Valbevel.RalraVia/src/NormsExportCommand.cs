/*
 * Exports the norms of the elements that are currently selected through NormsExporter and returns
 * its result. Any exception is logged and its text is handed back to the host.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class NormsExportCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            // The null-conditional chain turns a missing application, document or selection owner
            // into null instead of throwing here.
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            try
            {
                return NormsExporter.ExportNorms(doc, SelectionModel.GetExistSelectionElementIds(uiDoc));
            }
            catch (Exception e)
            {
                Logger.ErrorException("NormsExportCommand.Execute", e);
                // Revit shows this message to the user when the command returns Failed.
                message = e.Message;
                return Result.Failed;
            }
        }
    }
}
