/*
 * Reapplies the selection remembered for view mode and shows the norms ribbon. When a document is
 * bound to the norms module and it is not the active one, the command first activates that
 * document if it is open and saved; otherwise it warns and cancels. Failures are logged and
 * reported as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using System;
using System.Linq;
using System.Resources;


namespace Valbevel.RalraVia
{
    /// <summary>
    /// In manual mode Revit opens no transaction for this command; only the selection and the UI
    /// change here.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    sealed class ViewModeSelectionResetCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData?.Application;
            var uiDoc = uiApp?.ActiveUIDocument;
            var app = uiApp?.Application;
            var doc = uiDoc?.Document;
            ResourceManager resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;

            try
            {
                // The document switch happens only while a norms-module document id is stored. Ids
                // are compared case-insensitively, and an active document that has no id skips the
                // switch.
                if (ExternalApplication.DocumentIdModuleSetNorms != string.Empty)
                {
                    var projId = doc?.GetOrCreateDocumentId();
                    if (!string.IsNullOrEmpty(projId) && string.Compare(projId, ExternalApplication.DocumentIdModuleSetNorms, true) != 0)
                    {
                        // Searches the open documents for one whose id matches. A match with an
                        // empty PathName leads to the warning, as no match does, because the
                        // document is reopened by its file path.
                        var document = app.Documents.Cast<Document>().FirstOrDefault(d =>
                        {
                            var id = d.GetOrCreateDocumentId();
                            return !string.IsNullOrEmpty(id) && string.Compare(id, ExternalApplication.DocumentIdModuleSetNorms, true) == 0;
                        });
                        if (!string.IsNullOrEmpty(document?.PathName))
                        {
                            uiApp.OpenAndActivateDocument(document.PathName);
                            // doc and uiDoc are re-pointed so that the selection below is applied
                            // to the newly activated document.
                            doc = document;
                            uiDoc = uiApp.ActiveUIDocument;
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("Текущий проект в Revit не соответствует проекту, загруженному в модуль назначения сметных норм." +
                                "\n Для корректной работы Вам необходимо предварительно открыть соответствующий проект.", "Предупреждение", System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return Result.Cancelled;
                        }
                    }
                }
                // A saved reference selection takes precedence over the saved element-id
                // selection.
                if (ExternalApplication.ActiveReferenceSelectionInViewMode != null)
                {
                    uiDoc.Selection.SetReferences(ExternalApplication.ActiveReferenceSelectionInViewMode);
                }
                else
                {
                    uiDoc.Selection.SetElementIds(ExternalApplication.ActiveSelectionInViewMode);
                }
                NormsManager.Instance.ShowRibbon();
            }
            catch (Exception ex)
            {
                // Any exception, including one from activating the document, is logged and
                // returned as Failed instead of propagating to Revit.
                Logger.ErrorException("ViewModeSelectionResetCommand.Execute", ex);
                result = Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }

            return result;
        }
    }
}
