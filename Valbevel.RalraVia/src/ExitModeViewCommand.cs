/*
 * Ribbon command that ends the norms view mode through the shared NormsManager instance; an
 * exception is logged and reported to Revit as Failed, otherwise the command returns Succeeded.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Manual mode: Revit opens no transaction around this command.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class ExitModeViewCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            try
            {
                // Выход из режима просмотра: лента возвращается в обычный вид, модулю 5D отправляется событие
                NormsManager.Instance.OnStopViewMode();
            }
            catch (Exception e)
            {
                Logger.ErrorException("ExitModeViewCommand.Execute", e);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
