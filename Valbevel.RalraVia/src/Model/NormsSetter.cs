using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Назначение сметных норм элементам в модуле назначения сметных норм: элементы выгружаются в
    /// файл обмена, модуль запускается с этим файлом, а файл, который он возвращает, загружается.
    /// </summary>
    public static class NormsSetter
    {
        private static Process _moduleProcess;

        /// <summary>
        /// Запущен ли плагином модуль назначения сметных норм и работает ли он ещё
        /// </summary>
        public static bool IsRunProcModuleSetNorms()
        {
            return _moduleProcess != null && !_moduleProcess.HasExited;
        }

        public static Result SetNorms(UIDocument uiDoc, ref ICollection<ElementId> elementIds)
        {
            var doc = uiDoc.Document;
            var xmlDoc = new XmlDocumentCreator().ParseElementsToXml(elementIds, doc);
            if (xmlDoc == null)
                return Result.Cancelled;

            // The exchange file is named by machine and user, like the .ids file of view mode.
            var xmlFilePath = Path.Combine(RegistryTools.GetDataPathFromRegistry(), Environment.MachineName + " # " + Environment.UserName + ".xml");
            xmlDoc.Save(xmlFilePath);

            ExternalApplication.DocumentIdModuleSetNorms = doc.GetOrCreateDocumentId();
            try
            {
                if (!RunWaitExternalApp(uiDoc.Application.MainWindowHandle, xmlFilePath))
                    return Result.Failed;
            }
            finally
            {
                ExternalApplication.DocumentIdModuleSetNorms = string.Empty;
            }

            // The module writes the file back with status Out; otherwise nothing was assigned.
            xmlDoc.Load(xmlFilePath);
            var loader = new XmlNormsLoader();
            if (!loader.CheckOutDocumentStatus(xmlDoc))
                return Result.Cancelled;

            return loader.LoadNormsFromXml(doc, xmlDoc);
        }

        /// <summary>
        /// Запуск модуля назначения сметных норм с файлом обмена и ожидание его завершения
        /// </summary>
        public static bool RunWaitExternalApp(IntPtr hWnd, string xmlFilePath)
        {
            string extAppPath = RegistryTools.GetServerPathFromRegistry();
            if (String.IsNullOrEmpty(extAppPath))
                return false;

            var process = new Process();
            process.StartInfo.FileName = extAppPath;
            // The file name has spaces, so it is quoted to stay one argument.
            process.StartInfo.Arguments = $"\"{Path.GetFileName(xmlFilePath)}\" {hWnd} Revit";
            process.Start();
            _moduleProcess = process;
            try
            {
                // Blocks the host until the module exits. An .ids request the module writes meanwhile
                // is not served: only view mode's watcher (NormsManager) picks such files up, and its
                // external event cannot run before this wait returns.
                process.WaitForExit();
                Logger.Info("NormsSetter.RunWaitExternalApp", string.Format("Работа с модулем назначения сметных норм завершена. Код выхода {0}", process.ExitCode));
            }
            finally
            {
                _moduleProcess = null;
                process.Close();
            }
            return true;
        }
    }
}
