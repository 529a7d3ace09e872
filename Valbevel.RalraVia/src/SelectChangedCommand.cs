/*
 * Revit command that calls SelectionModel.SelectNeededToResetNormsElementIds for the active
 * document and logs the size of the collection it returns. The command sets no selection itself.
 * An empty collection only shows an information box, and the command still ends as Succeeded. Any
 * exception is logged and returns Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectChangedCommand : IExternalCommand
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
                var elementIds = SelectionModel.SelectNeededToResetNormsElementIds(uiDoc);
                Logger.Info("SelectChangedCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");
                // Zero elements is not treated as a cancellation, so Revit receives Succeeded in
                // both cases.
                if (elementIds.Count == 0)
                {
                    System.Windows.MessageBox.Show("В модели отсутствуют элементы с измененными сметными нормами", "Cметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectChangedCommand.Execute", e);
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
