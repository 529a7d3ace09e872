/*
 * Shows WarningWindow modally for the active document, with the view-model flag set to true.
 * ReportChandgedWCommand opens the same window with false.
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
    /// Lists the changes that need the norms exported again.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class ReportNormsExportWCommand : IExternalCommand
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
                new WarningWindow(new WarningWindowViewModel(doc, true)).ShowDialog();
            }
            catch (Exception e)
            {
                Logger.ErrorException("ReportNormsExportWCommand.Execute", e);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
