/*
 * Ribbon command that reads estimate norms sent back from the estimate program and loads them into
 * the active Revit document. The XML comes from the 5D exchange database when the stored settings
 * select that interop, and otherwise from a file the user picks. Checks on the loaded XmlDocument
 * then gate XmlNormsLoader.LoadNormsFromXml, whose Result is returned unchanged. A cancelled
 * dialog or a failed check ends with Cancelled, and any exception is logged and turned into
 * Failed.
 */
using System;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Manual mode: Revit opens no transaction around Execute, so any model change must run in a
    /// transaction that the called code starts.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class ElementsImportCommand : IExternalCommand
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
                var xmlDoc = new XmlDocument();
                // A null Settings makes this comparison false, so the command falls through to the
                // file dialog.
                if (XmlSettings.Settings?.Interop5dType == NormsInteropType.Interop5dEMK)
                {
                    // The exchange XML is fetched inside the using block because it is read
                    // through the open context.
                    using (var context = Database5dExchange.Open(XmlSettings.Settings))
                    {
                        var window = new LoadFromDbWindow { Exchanges = context.GetExchanges(doc.GetOrCreateDocumentId()) };
                        // ShowDialog returns a nullable bool, and both null and false count as
                        // cancel.
                        if (!window.ShowDialog().GetValueOrDefault())
                            return Result.Cancelled;
                        xmlDoc.LoadXml(context.GetExchangeXml(window.SelectedExchange.Id));
                    }
                }
                else
                {
                    var dlg = new OpenFileDialog
                    {
                        Filter = "Файлы Xml (*.xml)|*.xml",
                        Title = "Файл сметных норм из сметной программы"
                    };
                    if (!dlg.ShowDialog().GetValueOrDefault())
                        return Result.Cancelled;

                    xmlDoc.Load(dlg.FileName);
                }

                var loader = new XmlNormsLoader();
                // The checks run in this order: the XML must carry norms, then the document id
                // must match (a hard stop), then the document name must match (the user may choose
                // to go on).
                if (!loader.CheckOutDocumentStatus(xmlDoc))
                {
                    System.Windows.MessageBox.Show("Файл не содержит сметных норм, переданных из сметной программы!", "Сметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return Result.Cancelled;
                }

                if (!loader.CheckIfValidIdXmlDocument(doc, xmlDoc, out string documentIdFromXml))
                {
                    Logger.Info("ElementsImportCommand.Execute", $"Идентификатор документа в файле: {documentIdFromXml}");
                    System.Windows.MessageBox.Show("Файл относится к другому документу!", "Сметные нормы",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return Result.Cancelled;
                }

                // Тот же документ, но сохранённый под другим именем: загрузка по согласию пользователя
                if (!loader.CheckIfValidXmlDocument(doc, xmlDoc)
                    && System.Windows.MessageBox.Show("Файл выгружен из документа с другим именем. Продолжить загрузку?", "Сметные нормы",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                    return Result.Cancelled;

                return loader.LoadNormsFromXml(doc, xmlDoc);
            }
            catch (Exception e)
            {
                Logger.ErrorException("ElementsImportCommand.Execute", e);
                return Result.Failed;
            }
        }
    }
}
