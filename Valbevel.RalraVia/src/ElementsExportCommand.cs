/*
 * Revit command that exports the selected elements, or all physical elements when nothing is
 * selected, as an exchange XML document. The interop setting picks the target. In 5D database mode
 * the XML is stored as an exchange keyed by the document's id, with the estimate number and
 * description the creator gathered; otherwise the user picks a file. A null build or a cancelled
 * dialog returns Cancelled, and any exception is logged and returns Failed.
 */
using System;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class ElementsExportCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            try
            {
                // Как и в CanExportElements: выбранные элементы, а если ничего не выбрано - все элементы модели
                var elementIds = SelectionModel.GetExistSelectionElementIds(uiDoc);
                if (elementIds.Count == 0)
                    elementIds = SelectionModel.SelectAllPhysicalElementIds(doc);

                Logger.Info("ElementsExportCommand.Execute", $"Кол-во объектов в выборке: {elementIds.Count}");

                // When Settings is missing, null is compared with Interop5dEMK, so the command
                // falls back to file export.
                bool exportToDb = XmlSettings.Settings?.Interop5dType == NormsInteropType.Interop5dEMK;
                var creator = new XmlDocumentCreator();
                XmlDocument xmlDoc = creator.ParseElementsToXml(elementIds, doc, exportToDb);
                // A null result is treated as a cancel: nothing is written to the database or to a
                // file.
                if (xmlDoc == null)
                    return Result.Cancelled;

                if (exportToDb)
                {
                    // The context is disposed right after the single save and before Succeeded is
                    // returned. The XML is stored as text through OuterXml.
                    using (var context = Database5dExchange.Open(XmlSettings.Settings))
                        context.SaveExchange(doc.GetOrCreateDocumentId(), creator.EstimateNo, creator.Description, xmlDoc.OuterXml);
                    return Result.Succeeded;
                }

                var dlg = new SaveFileDialog
                {
                    Filter = "Файлы Xml (*.xml)|*.xml",
                    Title = "Файл для передачи в сметную программу",
                    FileName = string.Empty
                };
                // ShowDialog returns null or false when the user closes or cancels the dialog, and
                // both map to Cancelled.
                if (!dlg.ShowDialog().GetValueOrDefault())
                    return Result.Cancelled;

                xmlDoc.Save(dlg.FileName);
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                Logger.ErrorException("ElementsExportCommand.Execute", e);
                return Result.Failed;
            }
        }
    }
}
