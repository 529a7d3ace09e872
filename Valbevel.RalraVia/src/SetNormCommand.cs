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
        /// Hold the Revit context of the current run only; every Execute overwrites them.
        /// </summary>
        private UIApplication _ui_app;
        private UIDocument _ui_doc;
        private Autodesk.Revit.ApplicationServices.Application _app;
        private Document _doc;

        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            _ui_app = commandData?.Application;
            _ui_doc = _ui_app?.ActiveUIDocument;
            _app = _ui_app?.Application;
            _doc = _ui_doc?.Document;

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
