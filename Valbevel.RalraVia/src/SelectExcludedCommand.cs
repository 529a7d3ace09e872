/*
 * Revit command that calls SelectionModel.SelectIgnoredElements for the active document and logs
 * how many elements it returned. The command sets no selection itself. If the result is empty, it
 * shows an information box saying that no elements are excluded from the estimate calculations,
 * and it still ends as Succeeded. Any exception is logged and returns Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectExcludedCommand : IExternalCommand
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
                var elementIds = SelectionModel.SelectIgnoredElements(uiDoc);
                Logger.Info("SelectExcludedCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");
                // Zero elements only triggers the message box; the command returns Succeeded
                // either way.
                if (elementIds.Count == 0)
                {
                    System.Windows.MessageBox.Show("В модели отсутствуют элементы, исключённые из сметных расчётов", "Сметная информация",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectExcludedCommand.Execute", e);
                return Result.Failed;
            }
            finally
            {
                // Runs on every exit, including the Failed return from the catch block.
                rm.ReleaseAllResources();
            }

            return Result.Succeeded;
        }
    }
}
