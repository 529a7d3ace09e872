/*
 * Reads the current selection, covering both host-model elements and elements picked inside linked
 * models. It turns each one into a unique-id string and writes them all to a fixed file in the
 * user's temp folder, overwriting it on each run. Host entries are plain element UniqueIds, and
 * linked entries are "linkInstanceUniqueId#linkedElementUniqueId". Entries are joined with
 * carriage returns. Any exception is logged, and the command reports Failed to Revit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SaveSelectedElementIdsToFileCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                         ref string message,
                                         ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // Starts as Failed, so only a completed write changes it to Succeeded.
            var res = Result.Failed;
            var rm = new System.Resources.ResourceManager(GetType());
            try
            {
                // список дополнительных строк:
                // IDмодели #UID элемента
                var linkedElementEntries = new List<string>();
                // For each reference, ElementId names the link instance in the host document and
                // LinkedElementId names the element inside the linked document; an entry needs
                // both.
                var linkReferences = SelectionModel.GetExistReferenceSelectionElementIds(uiDoc);
                foreach (var link in linkReferences)
                {
                    var linkInstance = doc.GetElement(link) as RevitLinkInstance;
                    // A reference whose host element is not a link instance adds no entry.
                    if (linkInstance == null)
                    {
                        continue;
                    }

                    var element = linkInstance.GetLinkDocument().GetElement(link.LinkedElementId);
                    // IDModel #Unique ID
                    var str = linkInstance.UniqueId + "#" + element.UniqueId;
                    linkedElementEntries.Add(str);
                }

                var elementIds = SelectionModel.GetExistSelectionElementIds(uiDoc);
                // The user is prompted and nothing is written only when both the host list and the
                // linked list are empty.
                if (elementIds.Count == 0 && linkedElementEntries.Count == 0)
                {
                    TaskDialog.Show("Список элементов", "Необходимо выбрать элементы для сохранения.");
                    return Result.Cancelled;
                }

                // This is a lazy query, so the Count() call below enumerates it again and looks up
                // every host element a second time.
                var uniqueIds = elementIds.Select(id => doc.GetElement(id).UniqueId);
                uniqueIds = uniqueIds.Concat(linkedElementEntries);
                // The separator is "\r" alone; for example, host ids a and b plus one linked entry
                // give "a\rb\rL#e".
                var sourceList = String.Join("\r", uniqueIds);

                var path = Path.Combine(Path.GetTempPath(), "5DSmetaElements.lst");
                File.WriteAllText(path, sourceList);
                System.Windows.MessageBox.Show($@"Сохранено элементов: {uniqueIds.Count()}", @"Список элементов");
                res = Result.Succeeded;
            }
            catch (Exception e)
            {
                Logger.ErrorException("SaveSelectedElementIdsToFileCommand.Execute", e);
                res = Result.Failed;
            }
            finally
            {
                // In finally, so it runs on every exit, including the early Cancelled return.
                rm.ReleaseAllResources();
            }

            return res;
        }
    }
}
