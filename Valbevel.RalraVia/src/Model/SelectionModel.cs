/*
 * Finds, selects and isolates Revit elements using norms data kept in extensible storage, and
 * answers yes/no questions about that data. Most queries start from SelectAllPhysicalElementIds.
 * It gathers instance, view-independent elements that pass IsPhysicalElement, and, depending on
 * settings, adds enabled non-physical categories and uploadable MEP systems. A query then narrows
 * that set with an ExtensibleStorageFilter on the norms schema GUID and reads each element's
 * NormsElement flags. The Select* methods put the resulting ids into the UI selection and return
 * them. Isolation hides everything else in each eligible view inside one transaction, after first
 * cancelling any temporary hide/isolate already in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitView = Autodesk.Revit.DB.View;

namespace Valbevel.RalraVia.Model
{
    public static class SelectionModel
    {
        /// <summary>
        /// Treats two Element objects as equal when they share a UniqueId, so separate wrappers for
        /// the same model element match. Two nulls are equal, and a null never equals a non-null
        /// element.
        /// </summary>
        private class ElementIdComparer : IEqualityComparer<Element>
        {
            public bool Equals(Element x, Element y)
            {
                if (x is null)
                    return y is null;
                if (y is null)
                    return false;

                return x.UniqueId == y.UniqueId;
            }
            /// <summary>
            /// Hashes the same UniqueId that Equals compares, so equal elements get equal hash
            /// codes.
            /// </summary>
            public int GetHashCode(Element obj) => obj.UniqueId.GetHashCode();
        }

        #region Selection and Isolation
        /// <summary>
        /// Collects ids through the whole-document GetElementsNorms and replaces the current UI
        /// selection with them. When isolate is true, it also isolates them in every eligible view.
        /// The same collection is returned to the caller.
        /// </summary>
        public static ICollection<ElementId> SelectElementsNorms(UIDocument uidoc, bool withNorms, bool isolate = false)
        {
            Document doc = uidoc?.Document;
            var ids = GetElementsNorms(doc, withNorms);
            // SetElementIds replaces the entire selection, so an empty result clears whatever the
            // user had selected.
            uidoc.Selection.SetElementIds(ids);

            if (isolate)
                SetIsolateElements(doc, ids);

            return ids;
        }

        /// <summary>
        /// A null or empty collection returns before anything changes, so any existing isolation
        /// stays as it is. Otherwise the current isolation is cancelled first, with the same
        /// activeViewOnly scope. This order matters because ViewHideElementsTemporary skips views
        /// already in temporary hide/isolate mode, so without cancelling, those views would keep
        /// their old isolation.
        /// </summary>
        public static void SetIsolateElements(Document doc, ICollection<ElementId> coll, bool activeViewOnly = false)
        {
            if (coll == null || coll.Count == 0)
                return;
            // CancelIsolateElements runs and commits its own transaction before the next one
            // starts, because Revit does not allow a second transaction to start while one is open
            // on the document.
            CancelIsolateElements(doc, activeViewOnly);

            // A single transaction covers every view, so all hides are committed together.
            using (Transaction t = new(doc, "SetIsolateElements"))
            {
                t.Start();
                if (activeViewOnly)
                    ViewHideElementsTemporary(doc, coll, doc.ActiveView);
                else
                {
                    // The OST_Views collector returns every view element in the document, not only
                    // open ones. Each is cast to View by the foreach.
                    FilteredElementCollector colls = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Views);
                    foreach (RevitView view in colls)
                    {
                        ViewHideElementsTemporary(doc, coll, view);
                    }
                }

                t.Commit();
            }
        }

        public static void ViewHideElementsTemporary(Document doc, ICollection<ElementId> coll, RevitView view)
        {
            // Returns without changes for null views, templates and legends, and for views already
            // in temporary hide/isolate mode.
            if (!IsRequiredView(view) || view.IsTemporaryHideIsolateActive())
                return;
            FilteredElementCollector filterView = new FilteredElementCollector(doc, view.Id);
            // Isolates by hiding the complement: every instance, view-independent element visible
            // in this view that is not in coll. For example, if the view shows A, B and C and coll
            // is {B}, then A and C are hidden. Ids in coll that are absent from the view have no
            // effect. View-dependent elements such as annotations are never hidden.
            ICollection<ElementId> ids = filterView.WhereElementIsNotElementType().WhereElementIsViewIndependent().ToElementIds().Except(coll).ToList();
            view.HideElementsTemporary(ids);
        }

        /// <summary>
        /// Opens its own transaction, so it must not be called while another transaction is open on
        /// doc. With activeViewOnly, only the active view is restored; otherwise every eligible
        /// view in temporary hide/isolate mode is reset.
        /// </summary>
        public static void CancelIsolateElements(Document doc, bool activeViewOnly = false)
        {
            using (Transaction t = new(doc, "CancelIsolateElements"))
            {
                t.Start();
                if (activeViewOnly)
                {
                    if (IsRequiredView(doc.ActiveView) && doc.ActiveView.IsTemporaryHideIsolateActive())
                        doc.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }
                else
                {
                    FilteredElementCollector colls = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Views);
                    foreach (RevitView view in colls)
                    {
                        if (IsRequiredView(view) && view.IsTemporaryHideIsolateActive())
                            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    }
                }

                t.Commit();
            }
        }

        /// <summary>
        /// Scans all views and returns true at the first eligible view in temporary hide/isolate
        /// mode. Templates and legends never count.
        /// </summary>
        public static bool IsIsolationMode(Document doc)
        {
            FilteredElementCollector colls = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Views);

            foreach (RevitView view in colls)
            {
                if (IsRequiredView(view) && view.IsTemporaryHideIsolateActive())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The eligibility rule shared by every isolation path: the view must be non-null, not a
        /// template and not a legend. Views that fail it are neither hidden in nor restored.
        /// </summary>
        public static bool IsRequiredView(RevitView view)
        {
            if (view != null && !view.IsTemplate && view.ViewType != ViewType.Legend)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Clears the UI selection with an empty list, then cancels isolation in all views, because
        /// activeViewOnly defaults to false.
        /// </summary>
        public static void SelectElementsClear(UIDocument uidoc)
        {
            Document doc = uidoc?.Document;
            uidoc.Selection.SetElementIds(new List<ElementId>());
            CancelIsolateElements(doc);
        }

        /// <summary>
        /// Whole-document variant. It runs the id-list overload over every physical element and
        /// returns an empty list when the document has none.
        /// </summary>
        public static ICollection<ElementId> GetElementsNorms(Document revitDoc, bool withNorms)
        {
            var elementsIds = SelectAllPhysicalElementIds(revitDoc);
            if (elementsIds.Count() == 0)
                return new List<ElementId>();
            return GetElementsNorms(revitDoc, elementsIds, withNorms);
        }

        /// <summary>
        /// With withNorms true, returns the ids that carry a norms entity, are not ignored and have
        /// norms. With withNorms false, it starts from the ids without any norms entity, then adds
        /// entity-bearing elements that are newly added or lack norms. When UploadLinkedFiles is
        /// on, it also adds mismatched link instances. Example: ids {1,2,3}, where 2 and 3 have
        /// entities, 2 has norms and 3 is newly added without norms. withNorms=false yields {1,3};
        /// withNorms=true yields {2} if 2 is not ignored.
        /// </summary>
        public static ICollection<ElementId> GetElementsNorms(Document revitDoc, ICollection<ElementId> elementIds, bool withNorms)
        {
            List<ElementId> res = new List<ElementId>();

            // A null document or a null or empty id list gives an empty list, whichever way
            // withNorms is set.
            if (revitDoc == null || elementIds == null || elementIds.Count == 0)
                return res;

            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            // Restricts the given ids to elements that hold an entity of the norms schema.
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);

            //Если нет нужного элемента, то указанные elementIds - это все нормируемые элементы (в т.ч. игнорируемые)
            if (collector.Count() == 0)
            {
                // When no id carries the schema, the false branch returns the caller's own
                // elementIds instance, not a new list.
                if (withNorms)
                    //Нормируемых элементов нет, а требуется все, что с нормами
                    return res;
                else
                    return elementIds;
            }

            if (!withNorms)
            {
                // Keeps every id without a norms entity. LINQ Except also drops duplicate ids from
                // elementIds.
                ICollection<ElementId> withNormIds = collector.ToElementIds();
                res = elementIds.Except(withNormIds).ToList();
            }

            foreach (Element elem in collector)
            {
                NormsElement normsElement = elem.GetNormsElement();
                if (normsElement != null)
                {
                    if (withNorms)
                    {
                        if (!normsElement.IsIgnored && normsElement.HasNorms)
                            res.Add(elem.Id);
                    }
                    else
                    {
                        if (normsElement.IsNewlyAdded || !normsElement.HasNorms)
                            res.Add(elem.Id);
                        else
                        {
                            // Link handling applies only when the UploadLinkedFiles setting is on,
                            // and only to RevitLinkInstance elements that have proxy norms and
                            // have norms that are not newly added.
                            if (SettingsHolder.UploadLinkedFiles)
                            {
                                if (normsElement.HasProxyNorms && elem is RevitLinkInstance linkInstance)
                                {
                                    var proxy = normsElement.GetNormsElementProxy();
                                    // Counts only proxy entries that carry at least one norm.
                                    var proxyElements = proxy?.Elements.Where(e => e.Norms.Count > 0).ToList();
                                    var linkDocument = linkInstance.GetLinkDocument();
                                    // The linked document is counted with the same
                                    // SelectAllPhysicalElementIds rules and settings as the host.
                                    // For example, 120 linked physical elements against 118 proxy
                                    // entries with norms reports the link instance; 120 against
                                    // 120 does not.
                                    int linkedElementsCount = linkDocument == null ? -1 : SelectAllPhysicalElementIds(linkDocument).Count;
                                    // A null proxy makes the right side null, which never equals
                                    // an int, and an unloaded link counts -1, so such a link
                                    // instance is always reported.
                                    if (linkedElementsCount != proxyElements?.Count)
                                    {
                                        res.Add(elem.Id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Выделяет все элементы, которые имеют изменения в нормах (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static ICollection<ElementId> SelectChangedElementIds(UIDocument uidoc)
        {
            // The ids are gathered first, then the selection is replaced, which clears it when
            // nothing matches.
            var ids = GetChangedElementIds(uidoc?.Document);
            uidoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// Возвращает все элементы, которые имеют изменения в нормах (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static ICollection<ElementId> GetChangedElementIds(Document revitDoc)
        {
            List<ElementId> res = new List<ElementId>();

            var elemColl = GetElementsWithNormsInternal(revitDoc);
            if (elemColl == null)
                return res;
            foreach (var element in elemColl)
            {
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement != null && !normsElement.IsIgnored && normsElement.IsChanged)
                    res.Add(element.Id);
            }
            return res;
        }

        /// <summary>
        /// Выделяет нормируемые элементы, которые имеют изменения в нормах, но не созданы новыми (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static ICollection<ElementId> SelectUpdatedElementIds(UIDocument uidoc)
        {
            var ids = GetUpdatedElementIds(uidoc?.Document);
            uidoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// Возвращает нормируемые элементы, которые имеют изменения в нормах, но не созданы новыми (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static ICollection<ElementId> GetUpdatedElementIds(Document revitDoc)
        {
            List<ElementId> res = new List<ElementId>();

            var elemColl = GetElementsWithNormsInternal(revitDoc);
            if (elemColl == null)
                return res;
            foreach (var element in elemColl)
            {
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement != null && !normsElement.IsIgnored && normsElement.HasNorms && normsElement.IsChanged)
                    res.Add(element.Id);
            }
            return res;
        }

        /// <summary>
        /// Выделяет нормируемые элементы, которые имеют признак "новый" (IsNewlyAdded=true).
        /// </summary>
        public static ICollection<ElementId> SelectAddedElementIds(UIDocument uidoc)
        {
            var ids = GetAddedElementIds(uidoc?.Document);
            uidoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// Возвращает нормируемые элементы, которые имеют признак "новый" (IsNewlyAdded=true).
        /// </summary>
        public static ICollection<ElementId> GetAddedElementIds(Document revitDoc)
        {
            List<ElementId> res = new List<ElementId>();

            var elemColl = GetElementsWithNormsInternal(revitDoc);
            if (elemColl == null)
                return res;
            foreach (var element in elemColl)
            {
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement != null && normsElement.IsNewlyAdded && !normsElement.IsIgnored)
                    res.Add(element.Id);
            }
            return res;
        }

        /// <summary>
        /// Выделяет нормируемые элементы, которые требуется сбросить в случае их несовпадения с типоразмером из OKS.
        /// Например, этот элемент существует в нашей базе. В Revit для него был выбран тот же способ прокладки. 
        /// Однако по какой-то причине обозначения не совпали (в Revit было переименовано, в базе - нет). 
        /// В этом случае мы сбрасываем причину нормирования у такого элемента.
        /// </summary>
        public static ICollection<ElementId> SelectNeededToResetNormsElementIds(UIDocument uidoc)
        {
            var ids = GetNeededToResetNormsElementIds(uidoc?.Document);
            uidoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// Возвращает нормируемые элементы, которые требуется сбросить в случае их несовпадения с типоразмером из OKS.
        /// Например, этот элемент существует в нашей базе. В Revit для него был выбран тот же способ прокладки. 
        /// Однако по какой-то причине обозначения не совпали (в Revit было переименовано, в базе - нет). 
        /// В этом случае мы сбрасываем причину нормирования у такого элемента.
        /// </summary>
        public static ICollection<ElementId> GetNeededToResetNormsElementIds(Document revitDoc)
        {
            List<ElementId> res = new List<ElementId>();
            var elemColl = GetElementsWithNormsInternal(revitDoc);
            if (elemColl == null)
                return res;
            foreach (var element in elemColl)
            {
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement?.NeedToResetNorms == true)
                    res.Add(element.Id);
            }
            return res;
        }

        /// <summary>
        /// Проверка наличия элементов документа с заданными параметрами
        /// </summary>
        public static bool HaveElementsNorms(Document revitDoc, bool includeIgnoredElements = false)
        {
            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            return HaveElementsNorms(revitDoc, elementIds, includeIgnoredElements);
        }

        /// <summary>
        /// Проверка наличия elementIds с заданными параметрами
        /// </summary>
        public static bool HaveElementsNorms(Document revitDoc, ICollection<ElementId> elementIds, bool includeIgnoredElements = false)
        {
            if (revitDoc == null || elementIds == null || elementIds.Count == 0)
                return false;

            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            //Ищем элементы только с HasNorms. 
            return collector.Any(elem =>
            {
                NormsElement normsElem = elem.GetNormsElement();
                return (normsElem != null) && (normsElem.HasNorms) && (includeIgnoredElements || !normsElem.IsIgnored);
            });
        }

        /// <summary>
        /// Проверка наличия элементов без норм
        /// </summary>
        public static bool HaveElementsWithoutNorms(Document revitDoc)
        {
            return GetElementsNorms(revitDoc, false).Count > 0;
        }

        /// <summary>
        /// Проверка наличия elementIds без норм
        /// </summary>
        public static bool HaveElementsWithoutNorms(Document revitDoc, ICollection<ElementId> elementIds)
        {
            return GetElementsNorms(revitDoc, elementIds, false).Count > 0;
        }

        /// <summary>
        /// Проверка наличия элементов, которые имеют изменения в нормах (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static bool HaveChangedNorms(Document revitDoc)
        {
            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            return HaveChangedNorms(revitDoc, elementIds);
        }

        /// <summary>
        /// Проверка элементов по списку elementIds, которые имеют изменения в нормах (выполнены PMR , но ещё не отправлены в облако).
        /// </summary>
        public static bool HaveChangedNorms(Document revitDoc, ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0)
                return false;
            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            //Ищем элементы только с IsChanged.
            return collector.Any(elem => elem.GetNormsElement()?.IsChanged == true);
        }

        /// <summary>
        /// Проверка наличия элементов, которые имеют признак "новый" (IsNewlyAdded=true).
        /// </summary>
        public static bool HaveAddedNorms(Document revitDoc)
        {
            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            if (elementIds.Count == 0)
                return false;

            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            //Ищем элементы только с IsNewlyAdded. 
            return collector.Any(elem => elem.GetNormsElement()?.IsNewlyAdded == true);
        }

        /// <summary>
        /// Проверка нужны ли наличия элементов, которые требуется сбросить в случае их несовпадения с типоразмером из OKS.
        /// </summary>
        public static bool HaveNeededToResetNorms(Document revitDoc)
        {
            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            if (elementIds.Count == 0)
                return false;

            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            //Ищем элементы только с NeedToResetNorms. 
            return collector.Any(elem => elem.GetNormsElement()?.NeedToResetNorms == true);
        }

        /// <summary>
        /// True when any given element with a norms entity reports HasInvalidSpecNorms; the ignored
        /// state plays no part. An empty list gives false before a collector is built.
        /// </summary>
        public static bool HasInvalidSpecNorms(Document revitDoc, ICollection<ElementId> elementIds)
        {
            if (!elementIds.Any())
                return false;

            var filter = new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid());
            var collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            return collector.Any(elem => elem.GetNormsElement()?.HasInvalidSpecNorms == true);
        }
        #endregion Selection and Isolation


        #region Element selectors
        /// <summary>
        /// The returned list puts uploadable MEP systems first, then physical elements, then, when
        /// enabled, non-physical elements. fromCategoriesSettings is passed to IsPhysicalElement
        /// and also suppresses the non-physical additions. The MEP systems are always filtered by
        /// the linked-systems settings.
        /// </summary>
        public static IEnumerable<Element> SelectAllPhysicalElements(Document doc, bool fromCategoriesSettings = false)
        {
            // Materialised with ToList so the physical elements can be appended to it and the list
            // returned.
            var mepsystems = SelectAllMepSystems(doc).ToList();
            List<Element> physicalElements = new FilteredElementCollector(doc)
                                            .WhereElementIsNotElementType()
                                            .WhereElementIsViewIndependent()
                                            .Where(e => e.IsPhysicalElement(fromCategoriesSettings))
                                            .ToList();
            if (SettingsHolder.IncludeNonPhysicalElements && !fromCategoriesSettings)
            {
                // Non-physical elements must have a category whose id value, as a long, matches an
                // enabled category. Unlike the physical query, this one has no view-independence
                // filter.
                var nonPhysical = new FilteredElementCollector(doc)
                                .WhereElementIsNotElementType()
                                .Where(e => !e.IsPhysicalElement())
                                .Where(e => e.Category != null)
                                .Where(e => SettingsHolder.EnabledNonPhysicalCategories.Any(c => (long)c == e.Category.Id.Value));
                physicalElements.AddRange(nonPhysical);
            }

            // With no uploadable systems, the physical list itself is returned.
            if (mepsystems.Any())
            {
                mepsystems.AddRange(physicalElements);
                return mepsystems;
            }
            else
                return physicalElements;
        }

        /// <summary>
        /// Projects the list to ids and keeps its order: systems, physical elements, then
        /// non-physical elements.
        /// </summary>
        public static ICollection<ElementId> SelectAllPhysicalElementIds(Document doc, bool fromCategoriesSettings = false)
        {
            return SelectAllPhysicalElements(doc, fromCategoriesSettings).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Maps the given ids to the MEP systems they belong to. A system contributes itself if
        /// uploadable, a family instance contributes its electrical systems when electrical linking
        /// is enabled, and an MEP curve contributes its own system if uploadable. The HashSet
        /// removes duplicates, so two pipes in one piping system add a single id. Other element
        /// kinds add nothing.
        /// </summary>
        public static ICollection<ElementId> SelectLinkedMepSystemIds(Document doc, ICollection<ElementId> elementIds)
        {
            HashSet<ElementId> returnElementIds = [];
            foreach (ElementId id in elementIds)
            {
                // GetElement returns null for an unknown id, and null fails every type test below,
                // so such ids are skipped.
                Element element = doc.GetElement(id);
                if (element is MEPSystem system)
                {
                    if (CanUploadMepSystem(system))
                        returnElementIds.Add(system.Id);
                    continue;
                }
                if (element is FamilyInstance familyInstance)
                {
                    if (SettingsHolder.LinkedSystemsSettings[MepSystems.Electrical])
                    {
                        // MEPModel is null for family instances without MEP data; the
                        // null-conditional then yields null and nothing is added.
                        var systems = familyInstance.MEPModel?.GetElectricalSystems();
                        if (systems != null)
                            foreach (var eSystem in systems)
                                returnElementIds.Add(eSystem.Id);
                    }
                    continue;
                }
                if (element is MEPCurve mepCurve && CanUploadMepSystem(mepCurve.MEPSystem))
                    returnElementIds.Add(mepCurve.MEPSystem.Id);
            }
            return returnElementIds;
        }

        /// <summary>
        /// A null system gives false. Otherwise it returns true only when the system is electrical,
        /// mechanical or piping and the matching LinkedSystemsSettings entry is on; any other
        /// MEPSystem subtype gives false.
        /// </summary>
        private static bool CanUploadMepSystem(MEPSystem mepSystem)
        {
            if (mepSystem == null)
                return false;

            bool canElectrical = SettingsHolder.LinkedSystemsSettings[MepSystems.Electrical] && mepSystem is ElectricalSystem;
            bool canMech = SettingsHolder.LinkedSystemsSettings[MepSystems.Mechanical] && mepSystem is MechanicalSystem;
            bool canPiping = SettingsHolder.LinkedSystemsSettings[MepSystems.Piping] && mepSystem is PipingSystem;

            return (canElectrical || canMech || canPiping);
        }

        /// <summary>
        /// The settings filter is a lazy LINQ Where, so the settings are read when the result is
        /// enumerated, not when this method returns. With considerMepSetting false, every MEPSystem
        /// is returned.
        /// </summary>
        public static IEnumerable<Element> SelectAllMepSystems(Document doc, bool considerMepSetting = true)
        {
            var collector = new FilteredElementCollector(doc).OfClass(typeof(MEPSystem));
            return considerMepSetting ? collector.Where(s => CanUploadMepSystem(s as MEPSystem)) : collector;
        }

        /// <summary>
        /// Ignores the linked-systems settings. Any enum value other than the three listed throws
        /// NotImplementedException before a collector is built.
        /// </summary>
        public static IEnumerable<Element> SelectMepSystems(Document doc, MepSystems mepSystemType)
        {
            Type systemType = mepSystemType switch
            {
                MepSystems.Electrical => typeof(ElectricalSystem),
                MepSystems.Mechanical => typeof(MechanicalSystem),
                MepSystems.Piping => typeof(PipingSystem),
                _ => throw new NotImplementedException($"{mepSystemType} selection is not implemented!")
            };
            return new FilteredElementCollector(doc).OfClass(systemType);
        }

        /// <summary>
        /// Оставляет только физические элементы из elementIds.
        /// </summary>
        public static IEnumerable<Element> FilterPhysicalElements(Document doc, ICollection<ElementId> elementIds)
        {
            // Returning early on an empty list matters because Revit's FilteredElementCollector
            // rejects an empty id collection with an exception.
            if (elementIds.Count == 0)
                return new List<Element>();

            // Systems are derived from the input ids before filtering. For example, a selected
            // pipe also brings in its piping system when piping linking is enabled.
            ICollection<ElementId> mepsystemIds = SelectLinkedMepSystemIds(doc, elementIds);

            IEnumerable<Element> physicalElements = new FilteredElementCollector(doc, elementIds)
                                            .WhereElementIsNotElementType()
                                            .WhereElementIsViewIndependent()
                                            .Where(e => e.IsPhysicalElement());
            List<Element> returnElements = [];
            returnElements.AddRange(physicalElements);

            // Unlike SelectAllPhysicalElements, this method has no fromCategoriesSettings switch,
            // so the non-physical additions depend only on IncludeNonPhysicalElements.
            if (SettingsHolder.IncludeNonPhysicalElements)
            {
                var nonPhysical = new FilteredElementCollector(doc, elementIds)
                    .WhereElementIsNotElementType()
                    .Where(e => !e.IsPhysicalElement())
                    .Where(e => e.Category != null)
                    .Where(e => SettingsHolder.EnabledNonPhysicalCategories.Any(c => (long)c == e.Category.Id.Value));
                returnElements.AddRange(nonPhysical);
            }

            if (mepsystemIds.Any())
            {
                // Each derived system is appended once, since the ids come from a HashSet, and
                // after all physical and non-physical elements.
                returnElements.AddRange(mepsystemIds.Select(id => doc.GetElement(id)));
            }
            return returnElements;
        }

        public static ICollection<ElementId> FilterPhysicalElementIds(Document doc, ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0)
                return new List<ElementId>();
            return FilterPhysicalElements(doc, elementIds).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Возвращает выделенные элементы из Revit
        /// </summary>
        /// <param name="uidoc">Указатель на активированный документ</param>
        public static ICollection<ElementId> GetExistSelectionElementIds(UIDocument uidoc)
        {
            // Reads the user's current selection; an empty selection gives an empty list without
            // querying the document.
            var selection = uidoc.Selection.GetElementIds();
            if (!selection.Any())
                return new List<ElementId>();

            // Only physical, enabled non-physical and derived MEP-system ids survive, so the
            // result can differ from the raw selection.
            return FilterPhysicalElementIds(uidoc?.Document, selection).ToList();
        }

        public static ICollection<Reference> GetExistReferenceSelectionElementIds(UIDocument uidoc)
        {
            // Returns the selection references as Revit gives them, with no physical filtering.
            return uidoc.Selection.GetReferences();
        }
        #endregion Element selectors


        #region Collections
        /// <summary>
        /// Возвращет IDs всех нормирумых элементов в документе.
        /// </summary>
        public static ICollection<ElementId> GetAllNormsElementIds(Document revitDoc)
        {
            FilteredElementCollector elements = GetElementsWithNormsInternal(revitDoc);
            if (elements == null)
                return new List<ElementId>();

            return elements.ToElementIds();
        }

        /// <summary>
        /// Возвращет все нормирумые элементы в документе.
        /// </summary>
        public static ICollection<Element> GetAllNormsElements(Document revitDoc)
        {
            // Same set as GetAllNormsElementIds, returned as elements.
            FilteredElementCollector elements = GetElementsWithNormsInternal(revitDoc);
            if (elements == null)
                return new List<Element>();

            return elements.ToElements();
        }

        /// <summary>
        /// Выделяет элементы, имеющие признак ветора норм (игнорируемые нормы).
        /// </summary>
        public static ICollection<ElementId> SelectIgnoredElements(UIDocument uidoc)
        {
            // Gathers the ignored elements and replaces the UI selection with them.
            var ids = GetIgnoredElements(uidoc?.Document);
            uidoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// Возвращает все элементы, имеющие признак ветора норм (игнорируемые нормы).
        /// </summary>
        public static ICollection<ElementId> GetIgnoredElements(Document revitDoc)
        {
            if (revitDoc == null)
                return null;

            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            if (elementIds.Count == 0)
                return new List<ElementId>();
            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
            return collector.Where(elem =>
            {
                NormsElement normsElem = elem.GetNormsElement();
                return (normsElem != null && normsElem.HasNorms && normsElem.IsIgnored);
            }).Select(e => e.Id).ToList();
        }

        #endregion Collections


        #region Contains Element with parameter
        public static IEnumerable<Element> GetElementsWithSharedParameter(Document doc, Guid paramGuid, ICollection<ElementId> elementIds = null)
        {
            // A GUID with no shared parameter in the document returns null, not an empty sequence.
            SharedParameterElement paramElem = doc.GetParameterElement(paramGuid);
            if (paramElem == null)
                return null;

            return GetElementsWithSharedParameter(doc, paramElem.Id, paramElem.Name, elementIds);
        }

        /// <summary>
        /// The element must have the named shared parameter and must pass the inverted
        /// string-equals rule built with string.Empty. A null elementIds scans the whole document.
        /// Element types are always excluded.
        /// </summary>
        public static IEnumerable<Element> GetElementsWithSharedParameter(Document doc, ElementId paramId, string paramName, ICollection<ElementId> elementIds = null)
        {
            Tuple<ElementParameterFilter, ElementParameterFilter> filters = CreateParameterFilter(paramId, paramName, string.Empty, true);
            FilteredElementCollector collector = elementIds != null ? new FilteredElementCollector(doc, elementIds) : new FilteredElementCollector(doc);
            return collector.WhereElementIsNotElementType()
                            .WherePasses(filters.Item1)
                            .WherePasses(filters.Item2);
        }

        /// <summary>
        /// Keeps elements where the shared parameter applies and its value equals parameterValue
        /// under FilterStringEquals. A GUID not found in the document returns null.
        /// </summary>
        public static IEnumerable<Element> GetElementsWithSharedParameterValue(Document doc, Guid paramGuid, string parameterValue, ICollection<ElementId> elementIds = null)
        {
            SharedParameterElement paramElem = doc.GetParameterElement(paramGuid);
            if (paramElem == null)
                return null;

            Tuple<ElementParameterFilter, ElementParameterFilter> filters = CreateParameterFilter(paramElem.Id, paramElem.Name, parameterValue, false);
            FilteredElementCollector collector = elementIds != null ? new FilteredElementCollector(doc, elementIds) : new FilteredElementCollector(doc);
            return collector.WhereElementIsNotElementType()
                            .WherePasses(filters.Item1)
                            .WherePasses(filters.Item2);
        }

        #endregion Contains Element with parameter



        #region Private

        /// <summary>
        /// Item1 checks that the named shared parameter applies to the element; Item2 compares its
        /// value. Callers apply both filters, so an element must pass both. inverted negates only
        /// the value rule.
        /// </summary>
        private static Tuple<ElementParameterFilter, ElementParameterFilter> CreateParameterFilter(ElementId paramId, string paramName, string paramValue, bool inverted)
        {
            ParameterValueProvider provider = new ParameterValueProvider(paramId);
            FilterStringRuleEvaluator stringEvaluator = new FilterStringEquals();
            ElementParameterFilter applicableRule = new ElementParameterFilter(new SharedParameterApplicableRule(paramName));
            ElementParameterFilter paramValueRule = new ElementParameterFilter(new FilterStringRule(provider, stringEvaluator, paramValue), inverted);
            return new Tuple<ElementParameterFilter, ElementParameterFilter>(applicableRule, paramValueRule);
        }

        /// <summary>
        /// Returns null, not an empty collector, when the document has no physical elements; every
        /// caller checks for that null. This also keeps an empty id list away from the collector
        /// constructor. The returned collector is not yet enumerated.
        /// </summary>
        private static FilteredElementCollector GetElementsWithNormsInternal(Document revitDoc)
        {
            ICollection<ElementId> elementIds = SelectAllPhysicalElementIds(revitDoc);
            if (elementIds.Count == 0)
                return null;

            ExtensibleStorageFilter filter = new(NormsSchemaRepository.GetSchemaGuid());
            return new FilteredElementCollector(revitDoc, elementIds).WherePasses(filter);
        }
        #endregion Private
    }
}
