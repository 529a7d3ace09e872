/*
 * Reads a text file of element identifiers, one per non-blank line. A line is either a single
 * unique id of an element in the open document, or several '#'-separated parts, where the first
 * names a link instance and the last names an element inside that link's document.
 * GetUniqueIdsFromFile returns only the deduplicated first parts. GetReferencesFromFile resolves
 * lines into Revit references and also fills two output lists. Both methods log any exception and
 * return what was gathered before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.Utils
{
    internal static class SelectionUtils
    {
        public static List<string> GetUniqueIdsFromFile(string fileIdsPath)
        {
            // The HashSet collapses repeated ids. The returned list follows the set's enumeration
            // order, which is not guaranteed to match the file order.
            var uIds = new HashSet<string>();
            try
            {
                using (var sr = new StreamReader(fileIdsPath, Encoding.Default))
                {
                    string sLine;
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(sLine))
                        {
                            // A line "abc#12" yields "abc"; a line without '#' is taken whole.
                            var uniqueId = sLine.Split('#').First();
                            uIds.Add(uniqueId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever the cause of the error, such as a missing file, ids read before the
                // failure are still returned.
                Logger.ErrorException("GetUniqueIdsFromFile", "Ошибка получения элементов из файла", ex);
            }

            return uIds.ToList();
        }

        /// <summary>
        /// The out lists are created before the try block, so callers get empty, non-null lists
        /// even when reading fails at once.
        /// </summary>
        public static List<Reference> GetReferencesFromFile(string fileIdsPath, Autodesk.Revit.DB.Document doc,
            out List<Reference> referencesFromLinkedFile, out List<ElementId> topLevelElementIds)
        {
            var references = new List<Reference>();
            referencesFromLinkedFile = new List<Reference>();
            topLevelElementIds = new List<ElementId>();

            try
            {
                using (StreamReader sr = new StreamReader(fileIdsPath, Encoding.Default))
                {
                    string sLine;

                    while ((sLine = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(sLine))
                        {
                            var ids = sLine.Split('#');
                            // Document.GetElement with a string looks the element up by its unique
                            // id. Ids that don't resolve skip the line.
                            var element = doc.GetElement(ids.First());
                            if (element == null)
                            {
                                continue;
                            }

                            // The first element's id is recorded before the link checks. So a link
                            // line whose inner element is missing still adds the link instance's
                            // id here, without adding a reference.
                            topLevelElementIds.Add(element.Id);

                            // A line with a single part is an element of the current model.
                            if (ids.Length == 1)
                            {
                                // Элемент текущей модели
                                references.Add(new Reference(element));
                            }
                            else
                            {
                                // Элемент внешней модели
                                var revitLinkInstance = element as RevitLinkInstance;

                                // If a multi-part line's first id is not a link instance, the line
                                // is dropped from the references. Its id stays in
                                // topLevelElementIds.
                                if (revitLinkInstance == null)
                                {
                                    continue;
                                }

                                // The last part is used, so any middle parts are ignored; the
                                // line is skipped when the link is unloaded.
                                var linkedElement = revitLinkInstance.GetLinkDocument()?.GetElement(ids.Last());

                                if (linkedElement == null)
                                {
                                    continue;
                                }

                                var reference = new Reference(linkedElement);

                                // CreateLinkReference turns a reference inside the linked document
                                // into one usable from the host document. The same reference
                                // object is added to both the main list and the linked list.
                                references.Add(reference.CreateLinkReference(revitLinkInstance));
                                referencesFromLinkedFile.Add(references.Last());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, references collected so far are returned, and the out lists keep
                // their partial contents.
                Logger.ErrorException("GetReferencesFromFile", "Ошибка получения элементов из файла", ex);
            }

            return references;
        }
    }
}
