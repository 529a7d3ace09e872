/*
 * Lets the user choose elements in SelectionWindow and passes them to NormsSetter.SetNorms, which
 * runs the norms module and loads the file it returns. The command returns SetNorms' result,
 * Cancelled when the module is already running or the dialog is not confirmed, and Failed on an
 * exception.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class NormsSetCommand : IExternalCommand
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

            // Stays Cancelled unless the dialog is confirmed and SetNorms returns a result.
            var res = Result.Cancelled;
            try
            {
                // Элементы выбираются в окне выбора: быстрый режим (по умолчанию - без норм) или фильтры
                var vm = new SelectionWindowViewModel(doc);
                // ShowDialog returns bool?, so a window closed without a result (null) counts as a
                // cancel, just like false.
                if (new SelectionWindow(vm).ShowDialog() == true)
                {
                    ICollection<ElementId> elementIds = vm.ElementIds;
                    Logger.Info("NormsSetCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");
                    // The collection is passed by ref, so SetNorms may replace it.
                    res = NormsSetter.SetNorms(uiDoc, ref elementIds);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("NormsSetCommand.Execute", e);
                res = Result.Failed;
            }

            return res;
        }
    }
}
