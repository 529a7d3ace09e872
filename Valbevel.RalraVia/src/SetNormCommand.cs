using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SetNormCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the Revit context of the current run only; every Execute overwrites it.
        /// </summary>
        private UIApplication _ui_app;

        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            _ui_app = commandData?.Application;

            // локальная версия. запуск процесса 5D не требуется

            if (RegistryTools.IsAutonomusMode())
                return Result.Cancelled;

            // A start that returns false is reported as Failed with no message.
            if (!NormsManager.Instance.StartSmetaProcess(_ui_app))
                return Result.Failed;

            return Result.Succeeded;
        }
    }
}
