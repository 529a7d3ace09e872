/*
 * Revit command that lets the user pick a .txt file of element identifiers and turns its contents
 * into a selection in the active document, using SelectionUtils.GetReferencesFromFile. If the file
 * yields any linked references, the selection is set from references so linked elements can be
 * included; otherwise it is set from plain element ids. When no file is chosen, the command
 * returns Succeeded and changes nothing. A file that yields no references shows an error and
 * returns Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Utils;
using Microsoft.Win32;

namespace Valbevel.RalraVia
{
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class SelectFromFileCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            var rm = new System.Resources.ResourceManager(GetType());
            try
            {
                var dialog = new OpenFileDialog {Filter = @"Файлы выбора элементов (*.txt)|*.txt"};
                // ShowDialog returns bool?, so a cancelled or closed dialog skips everything below
                // and still reaches Succeeded.
                if (dialog.ShowDialog() == true)
                {
                    // Besides the references, linkedReferences and elementIds come back through out
                    // parameters.
                    var references = SelectionUtils.GetReferencesFromFile(dialog.FileName, doc, out var linkedReferences, out var elementIds);

                    // Emptiness is judged by the references alone, not by elementIds or
                    // linkedReferences.
                    if (!references.Any())
                    {
                        System.Windows.MessageBox.Show("Файл не содержит идентификаторов элементов или идентификаторы принадлежат другому проекту!", "Cметная информация",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        return Result.Cancelled;
                    }
                    
                    // With any linkedReferences entries the selection is set from the references;
                    // otherwise from element ids alone.
                    if (linkedReferences.Count > 0)
                    {
                        uiDoc.Selection.SetReferences(references);
                    }
                    else
                    {
                        uiDoc.Selection.SetElementIds(elementIds);
                    }

                    // The logged count is elementIds.Count even when the selection was set from
                    // references.
                    Logger.Info("SelectFromFileCommand", $"Файл {dialog.FileName}: кол-во выбранных объектов: {elementIds.Count}");
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("SelectFromFileCommand.Execute", e);
                return Result.Failed;
            }
            finally
            {
                rm.ReleaseAllResources();
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Resolves each string with Document.GetElement(string), which looks elements up by unique
        /// id. Found elements go to elementIds, and strings that match nothing go to invalidIds,
        /// both in input order. It returns true when at least one string resolved: for ["a","x"]
        /// with only "a" found, elementIds holds a's id, invalidIds is ["x"], and the result is
        /// true. An empty input list returns false with both outputs empty.
        /// </summary>
        private bool RetrieveElementIdsFromList(Document doc, IList<string> sourceIdList,
            out ICollection<ElementId> elementIds,
            out IList<string> invalidIds)
        {
            elementIds = new List<ElementId>();
            invalidIds = new List<string>();
            foreach (var src in sourceIdList)
            {
                var element = doc.GetElement(src);
                if (element != null)
                {
                    elementIds.Add(element.Id);
                }
                else
                {
                    invalidIds.Add(src);
                }
            }

            return elementIds.Any();
        }
    }
}
