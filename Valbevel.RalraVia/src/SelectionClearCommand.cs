/*
 * Revit command that calls SelectionModel.SelectElementsClear on the active UI document and then
 * logs that element selection was cancelled. Any exception is logged and returns Failed; otherwise
 * the result is Succeeded.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectionClearCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            var rm = new System.Resources.ResourceManager(GetType());
            try
            {
                SelectionModel.SelectElementsClear(uiDoc);
                // The log entry is written only after SelectElementsClear returns without
                // throwing.
                Logger.Info("SelectionClearCommand.Execute", "Выбор элементов отменен");
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectionClearCommand.Execute", e);
                return Result.Failed;
            }
            finally
            {
                rm.ReleaseAllResources();
            }

            return Result.Succeeded;
        }
    }
}
