/*
 * Exports element norms to a file for estimating. ExportNorms refuses when specification norms are
 * stale, then gathers flags about the selection and the model and shows a mode dialog and a save
 * dialog before handing over to ExportNormsInternal. ExportNormsInternal builds one XmlDocument
 * from the chosen elements. It either saves that document directly or, for the Arps and Xls
 * formats, writes it to a temporary file and runs an external converter. It then marks each
 * exported element in a transaction and updates document-level export state. RunExternalApp finds
 * the converter next to the server path read from the registry and waits for it to exit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace Valbevel.RalraVia.Model
{
    public static class NormsExporter
    {
        public static Result ExportNorms(Document revitDoc, ICollection<ElementId> selectedIds = null)
        {
            // Export is refused when elements used in specifications have changed, because their
            // norms must be recalculated first. Without a selection the whole model is checked.
            if (SelectionModel.HasInvalidSpecNorms(revitDoc, selectedIds ?? SelectionModel.SelectAllPhysicalElementIds(revitDoc)))
            {
                _ = MessageBox.Show(
                    "Изменены конструктивные элементы, использумые в спецификациях. " +
                    "Нужен перерасчет сметчиком!",
                    "5D Смета",
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop);
                return Result.Failed;
            }

            // Commands stay locked while the flags are computed and the mode dialog is open;
            // UnLock runs right after ShowDialog returns.
            CommandAvailabilityLocker.Lock();

            // bHaveNorms says whether the selection contains elements with norms. It switches the
            // dialog between selection and whole-model options and picks which element set
            // supplies the estimate numbers below.
            bool bHaveNorms = SelectionModel.HaveElementsNorms(revitDoc, selectedIds, false);
            bool bHaveWithoutNorms = SelectionModel.HaveElementsWithoutNorms(revitDoc);
            // Model-wide error flag: true if any element needing a norms reset has a norms element
            // that reports invalid norms. Elements without a norms element count as no error.
            bool bHaveErrors = SelectionModel.GetNeededToResetNormsElementIds(revitDoc).Any(id => revitDoc.GetElement(id).GetNormsElement()?.HaveInvalidNorms ?? false);

            bool bHaveWithoutNormsInSelection = false;
            bool bHaveErrorsInSelection = false;
            if (bHaveNorms)
            {
                bHaveWithoutNormsInSelection = SelectionModel.HaveElementsWithoutNorms(revitDoc, selectedIds);
                bHaveErrorsInSelection = selectedIds.Any(id => revitDoc.GetElement(id).GetNormsElement()?.HaveInvalidNorms ?? false);
            }

            // Estimate numbers in use, with blanks dropped and duplicates removed. If exactly one
            // remains it is offered in the dialog; with none, or with several such as "A" and "B",
            // the field starts empty.
            List<string> usedEstimates = (bHaveNorms ? SelectionModel.GetElementsNorms(revitDoc, selectedIds, true) : SelectionModel.GetElementsNorms(revitDoc, true))
                .Select(id => revitDoc.GetElement(id).GetNormsElement())
                .Select(e => e.EstimateNo)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();
            string estimateNo = usedEstimates.Count() == 1 ? usedEstimates.First() : string.Empty;

            var vm = new NormsExportModeWindowViewModel()
            {
                HaveSelected = bHaveNorms,
                HaveWithoutNorms = bHaveWithoutNorms,
                HaveWithoutNormsInSelection = bHaveWithoutNormsInSelection,
                HaveErrorNorms = bHaveErrors,
                HaveErrorNormsInSelection = bHaveErrorsInSelection,
                EstimateNo = estimateNo
            };

            bool? dialogResult = new NormsExportModeWindow(vm).ShowDialog();
            CommandAvailabilityLocker.UnLock();

            // Only an explicit false cancels; a null dialog result goes on with the export.
            if (dialogResult == false)
                return Result.Failed;

            // По расширению формат не распознаем, вдруг в пользовательских именах файлов поменяли шаблон имени
            bool toArps = vm.SelectedNormsExportFormat == NormsExportFormat.Arps;
            bool toExcel = vm.SelectedNormsExportFormat == NormsExportFormat.Xls;

            // The id set is collected again to match the dialog's choice between the selection and
            // the whole model.
            selectedIds = vm.ExportSelected ? SelectionModel.GetElementsNorms(revitDoc, selectedIds, true) : SelectionModel.GetElementsNorms(revitDoc, true);
            estimateNo = vm.EstimateNo.Trim();

            Logger.Info("NormsExproter", string.Format("Кол-во объектов в выборке: {0}", selectedIds.Count));

            // With nothing to export, Failed is returned before any save dialog appears.
            if (selectedIds.Count == 0)
                return Result.Failed;

            // The filter follows the format flags: Arps is checked first, then Xls, and any other
            // format is saved as Xml.
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = toArps ? "Файлы Arp (*.arp)|*.arp" : toExcel ? "Файлы MS Excel (*.xls)|*.xls" : "Файлы Xml (*.xml)|*.xml",
                Title = "Файл для выгрузки в сметную программу",
                FileName = string.Empty
            };

            Result rs = Result.Failed;
            // Cancelling the save dialog leaves the result Failed, and nothing is written or
            // marked.
            if (dlg.ShowDialog().GetValueOrDefault())
                rs = ExportNormsInternal(revitDoc, selectedIds, dlg.FileName, toArps, toExcel, estimateNo);

            return rs;
        }

        private static Result ExportNormsInternal(Document revitDoc, ICollection<ElementId> selectedIds, string fileName, bool toArps, bool toExcel,
            string estimateNo)
        {
            var docCreator = new XmlDocumentCreator();
            // A null document stops the export before any file is written or any element flag
            // changes.
            XmlDocument file = docCreator.ParseElementsToXml(selectedIds, revitDoc, false, true, estimateNo, null);
            if (file == null)
                return Result.Failed;

            // Non-short-circuit OR; both operands are plain bools, so the result is the same as
            // with ||.
            if (toArps | toExcel)
            {
                // Использовать temp-файл
                string tmpFilePath = Path.Combine(Path.GetTempPath(), "5D_tmp.xml");

                Logger.Info("NormsExproter", string.Format("Экспорт сметных норм в файл: {0}", tmpFilePath));

                // The fixed temp name is overwritten on each export. The converter reads it and
                // writes the file the user chose.
                file.Save(tmpFilePath);

                // Запустить конвертер из состава addin'a
                if (!RunExternalApp(tmpFilePath, fileName, toExcel))
                    throw new Exception("Не удалось преобразование в формат " + (toExcel ? "XLS" : "АРПС") + "!");
            }
            else
            {
                file.Save(fileName);
            }

            // This step is reached only after the file has been written, because a converter
            // failure throws above. Each element's norms are flagged as exported, take the entered
            // estimate number when it is not blank, and are stored back as a new entity.
            using (Transaction t = new Transaction(revitDoc, "tSetExportFlag"))
            {
                t.Start();
                foreach (var id in selectedIds)
                {
                    var elem = revitDoc.GetElement(id);
                    var normsElem = elem.GetNormsElement();
                    if (normsElem != null)
                    {
                        normsElem.IsExported = true;
                        if (!String.IsNullOrWhiteSpace(estimateNo))
                        {
                            normsElem.EstimateNo = estimateNo;
                        }
                        // SetEntity replaces the element's existing entity of the same schema with
                        // the updated one.
                        elem.SetEntity(normsElem.CreateExtensibleStorage());
                    }
                }
                t.Commit();
            }

            // Актуализация DateTime контроля удачного экспорта (аналогично предыдущему показателю для ревита)
            revitDoc.UpdateElementExportDate();

            // Выставить флаг требования обновления валидации при следующей загрузке
            revitDoc.SetNeedReExportFlag(true, false);

            return Result.Succeeded;
        }
               
        private static bool RunExternalApp(string inFileName, string outFileName, bool toExcel)
        {
            bool bRes = false;
            // Путь к модулю конвертации
            string extAppPath = RegistryTools.GetServerPathFromRegistry();
            if (String.IsNullOrEmpty(extAppPath))
                return bRes;

            // The converter is expected in the same folder as the executable whose path is stored
            // in the registry.
            string xml2arpsPath = Path.Combine(Path.GetDirectoryName(extAppPath), "xml2arps.exe");

            Process xml2arpsProcess = null;
            try
            {
                Logger.Info("NormsExproter.RunExternalApp", "Запуск программы преобразования XML в АРПС...");
                xml2arpsProcess = new Process();
                xml2arpsProcess.StartInfo.FileName = xml2arpsPath;
                // Each switch is quoted as a whole, so paths with spaces stay one argument. For
                // Xls a FORMAT switch is appended; otherwise no format switch is passed.
                xml2arpsProcess.StartInfo.Arguments = "\"/INFILE:" + inFileName + "\" ";
                xml2arpsProcess.StartInfo.Arguments += "\"/OUTFILE:" + outFileName + "\"";
                if (toExcel)
                    xml2arpsProcess.StartInfo.Arguments += " /FORMAT:XLS";

                xml2arpsProcess.Start();
                // Blocks the calling thread until the converter exits; only exit code 0 counts as
                // success.
                xml2arpsProcess.WaitForExit();

                bRes = xml2arpsProcess.ExitCode == 0;
                Logger.Info("NormsExproter.RunExternalApp", string.Format("Работа с программой преобразования XML в АРПС завершена. Код выхода {0}", bRes));
            }
            finally
            {
                // Close releases the process handle whether or not Start threw.
                if (xml2arpsProcess != null)
                    xml2arpsProcess.Close();
            }

            return bRes;
        }
    }
}
