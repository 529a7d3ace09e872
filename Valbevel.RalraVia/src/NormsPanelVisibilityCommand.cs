using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Shows the "Сметные нормы" pane when it is hidden and hides it when it is shown.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class NormsPanelVisibilityCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            DockablePane pane = commandData.Application.GetDockablePane(NormsPanel.PaneId);
            if (pane.IsShown())
                pane.Hide();
            else
                pane.Show();

            return Result.Succeeded;
        }
    }
}
