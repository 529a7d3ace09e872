/*
 * Revit command that calls SelectionModel.SelectElementsNorms with false for the active document
 * and logs how many elements it returned. The command sets no selection itself. An empty result
 * shows an information box saying that every element has estimate norms assigned, and the command
 * still returns Succeeded. Any exception is logged and returns Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectWithoutNormsCommand : IExternalCommand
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
                var elementIds = SelectionModel.SelectElementsNorms(uiDoc, false);
                Logger.Info("SelectWithNormsCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");
                // Zero elements is not treated as a cancellation; Revit receives Succeeded.
                if (elementIds.Count == 0)
                {
                    System.Windows.MessageBox.Show("В модели отсутствуют элементы, для которых не назначены сметные нормы", "Сметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectWithNormsCommand.Execute", e);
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
