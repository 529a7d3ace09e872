/*
 * Shows WarningWindow modally for the active document, with the view-model flag set to false.
 * ReportNormsExportWCommand opens the same window with true.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Lists the changes that need norms added or updated.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class ReportChandgedWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            // A missing active document gives a null doc, which is passed to the view model
            // unchanged.
            Document doc = commandData?.Application?.ActiveUIDocument?.Document;
            try
            {
                // ShowDialog blocks until the window closes. Its result is ignored, so the command
                // returns Succeeded unless an exception is thrown.
                new WarningWindow(new WarningWindowViewModel(doc, false)).ShowDialog();
            }
            catch (Exception e)
            {
                Logger.ErrorException("ReportChandgedWCommand.Execute", e);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
