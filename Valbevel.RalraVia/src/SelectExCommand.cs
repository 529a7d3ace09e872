/*
 * Revit command that opens the filter-selection dialog modally. If the user confirms with at least
 * one element, it makes those ids the Revit selection. It then isolates them or cancels any
 * existing isolation, depending on the view model's IsolateSelection flag.
 * CommandAvailabilityLocker is locked before the dialog and unlocked once ShowDialog returns.
 * Closing the dialog or confirming with no elements returns Cancelled, and an exception while
 * applying the selection is logged and returns Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectExCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            CommandAvailabilityLocker.Lock();
            
            var viewModel = new FilterSelectionWindowViewModel(uiDoc);
            var window = new FilterSelectionWindow(viewModel);
            window.ShowDialog();

            CommandAvailabilityLocker.UnLock();

            // DialogResult is bool?, and comparing it to true treats null (window closed without a
            // result) the same as a cancel.
            if (window.DialogResult == true && viewModel.ElementIds.Count > 0)
            {
                var rm = new System.Resources.ResourceManager(GetType());
                try
                {
                    uiDoc.Selection.SetElementIds(viewModel.ElementIds);
                    if (viewModel.IsolateSelection)
                    {
                        // ActiveViewOnly is passed through to decide how widely the isolation
                        // applies.
                        SelectionModel.SetIsolateElements(doc, viewModel.ElementIds, viewModel.ActiveViewOnly);
                    }
                    else
                    {
                        // Isolation is cancelled whenever the option is off, so an earlier
                        // isolation does not stay after a confirmed selection.
                        SelectionModel.CancelIsolateElements(doc);
                    }

                    Logger.Info("SelectExCommand.Execute", $"Кол-во объектов в выборке: {viewModel.ElementIds.Count}");
                }
                catch (Exception e)
                {
                    Logger.ErrorException("SelectExCommand.Execute", e);
                    return Result.Failed;
                }
                finally
                {
                    rm.ReleaseAllResources();
                }

                return Result.Succeeded;
            }

            return Result.Cancelled;
        }
    }
}
