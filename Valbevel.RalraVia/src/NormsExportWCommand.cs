/*
 * Runs NormsExporter's export without a selection, and logs any exception and passes its text back
 * to the host as the failure message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Повторная выгрузка из предупреждения: нормы всей модели, без выборки.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class NormsExportWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            // With no active document, doc is null and is passed on to ExportNorms unchanged.
            Document doc = commandData?.Application?.ActiveUIDocument?.Document;

            try
            {
                // This overload gets no element ids.
                return NormsExporter.ExportNorms(doc);
            }
            catch (Exception e)
            {
                Logger.ErrorException("NormsExportWCommand.Execute", e);
                // The host displays this text because the command returns Failed.
                message = e.Message;
                return Result.Failed;
            }
        }
    }
}
