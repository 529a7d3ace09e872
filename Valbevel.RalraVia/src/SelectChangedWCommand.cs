/*
 * Revit command that combines the elements needing a norms reset with the added elements and
 * passes the list to NormsSetter.SetNorms. When SetNorms succeeds and
 * SelectionModel.HaveChangedNorms reports changes among the first group, it sets the document's
 * re-export flag. It returns Cancelled at once if NormsSetter reports a norms-setting process
 * already running. The result of SetNorms becomes the command's result, and an exception is logged
 * and returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectChangedWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            // Уже запущен процесс задания норм?
            if (NormsSetter.IsRunProcModuleSetNorms())
                return Result.Cancelled;

            var rm = new System.Resources.ResourceManager(GetType());
            // Defaults to Failed; inside the try, only the result of SetNorms can replace it.
            var res = Result.Failed;
            try
            {
                var changedElementIds = SelectionModel.SelectNeededToResetNormsElementIds(uiDoc);
                var addedElementIds = SelectionModel.SelectAddedElementIds(uiDoc);
                // Concat keeps duplicates, so an id present in both collections appears twice.
                // ToList produces a concrete ICollection that SetNorms can reassign through ref.
                ICollection<ElementId> elementIds = changedElementIds.Concat(addedElementIds).ToList();
                if (!elementIds.Any())
                {
                    System.Windows.MessageBox.Show("Нет элементов для обновления сметных норм!", "Сметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return Result.Cancelled;
                }

                Logger.Info("SelectChangedWCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count()}");

                // elementIds is passed by ref, so SetNorms may replace the collection; this method
                // does not read it again afterwards.
                res = NormsSetter.SetNorms(uiDoc, ref elementIds);
                
                // проверим "Требуется обновить параметры для отправки отчёта на 5D.Модель"
                if (res == Result.Succeeded && SelectionModel.HaveChangedNorms(doc, changedElementIds))
                {
                    // Only the changed ids, not the added ones, decide whether the flag is set,
                    // and only after SetNorms returned Succeeded.
                    doc.SetNeedReExportFlag(true);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectChangedWCommand.Execute", e);
                res = Result.Failed;
            }
            finally
            {
                rm.ReleaseAllResources();
            }

            return res;
        }
    }
}
