/*
 * Revit command that asks SelectionModel.SelectAddedElementIds for elements of the active document
 * and logs how many it returned. The command does not set a selection itself; it only reads the
 * count of the returned collection. An empty result shows an information box and returns
 * Cancelled. Any exception is logged and returns Failed; otherwise the result is Succeeded.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectAddedCommand : IExternalCommand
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
                var elementIds = SelectionModel.SelectAddedElementIds(uiDoc);
                Logger.Info("SelectAddedCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");
                // An empty result returns Cancelled here, whereas the changed, excluded and norms
                // commands still return Succeeded.
                if (elementIds.Count == 0)
                {
                    System.Windows.MessageBox.Show("В модели отсутствуют добавленные элементы", "Cметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return Result.Cancelled;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectAddedCommand.Execute", e);
                return Result.Failed;
            }
            finally
            {
                // Runs on every exit, including the Cancelled and Failed returns.
                rm.ReleaseAllResources();
            }

            return Result.Succeeded;
        }
    }
}
