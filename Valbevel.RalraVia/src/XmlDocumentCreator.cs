/*
 * Turns a selection of Revit elements into one XML document. The document holds element nodes with
 * categories, ids, parents, parameters, material quantities and attached norms, followed by
 * levels, project-information parameters and exportable schedules. ParseElementsToXml settles the
 * estimate number, then the work runs inside the ContentRendered handler of a modal progress
 * dialog, which is why inputs travel through fields and the result comes back through
 * _resultXmlDoc. ProcessElementsForDocument orders the selection, recurses into groups,
 * assemblies, stacked walls, sub-components and, when enabled, linked documents, and hands each
 * element to ProcessElement. Per-run caches stop an element from being written twice per document
 * and let later instances of an expanded link reuse copied nodes with the link prefix of their ids
 * rewritten. _paramNames is rebuilt for each element and shared by the parameter, material and
 * quantity writers so they skip names already written or excluded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Valbevel.Common;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Norms.Extensions;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.XmlInterop;
using Element = Autodesk.Revit.DB.Element;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Holds its working state in fields: ParseElementsToXmlWithProgressDlg and MakeParsing fill
    /// them for a run and the helpers read them. _linkedNodes is created with the instance and
    /// nothing in this class resets it, so link node lists carry over from one export to the next
    /// on the same instance.
    /// </summary>
    public class XmlDocumentCreator
    {
        #region Constants

        /// <summary>
        /// MakeParsing looks up the Document root and its Elements child by these names, so the
        /// skeleton from XmlFileCreator must contain them; Levels is added under the root here.
        /// </summary>
        private const string _nodeDocumentName = "Document";
        private const string _nodeElementsName = "Elements";
        private const string _nodeElementName = "Element";
        private const string _nodeLayersName = "Layers";
        private const string _nodeLevelsName = "Levels";

        /// <summary>
        /// Id holds the element UniqueId. For elements from linked documents it is prefixed with
        /// the link instance UniqueId and '#', and link copies rewrite that prefix.
        /// </summary>
        private const string _attElemId = "Id";
        private const string _attLevelId = "LevelId";
        private const string attStatusName = "Status";

        private const int _thresholdStepsCount = 100;

        #endregion

        #region Fields

        /// <summary>
        /// Inputs parked here by ParseElementsToXmlWithProgressDlg so the parameterless
        /// progress-dialog handler can pass them on to MakeParsing.
        /// </summary>
        private ICollection<ElementId> _elementIds;
        private Document _revitDoc;
        private bool _forNormsExport;

        /// <summary>
        /// Set by ParseElementsToXml before the run. When it is non-blank, every exported element
        /// gets it as the Смета № parameter. Otherwise elements whose norms element carries a
        /// number fall back to their own.
        /// </summary>
        private string _estimateNo;
        private string _description;
        
        /// <summary>
        /// Result of the handler run; it stays null when the skeleton cannot be created or the run
        /// is cancelled.
        /// </summary>
        private XmlDocument _resultXmlDoc;

        /// <summary>
        /// For each document title, the UniqueIds already handed to ProcessElement. It stops an
        /// element reached through several paths (group member, assembly member, sub-component,
        /// plain selection) from being written twice.
        /// </summary>
        private Dictionary<string, HashSet<string>> _elementIdCache;
        /// <summary>
        /// For each linked document title, the element nodes written while that link was first
        /// expanded. Later instances of the same link clone these instead of walking the linked
        /// document again.
        /// </summary>
        private Dictionary<string, List<XmlNode>> _linkedNodes = new Dictionary<string, List<XmlNode>>();
        /// <summary>
        /// Maps the part of a linked element Id after the first '#' to its node in this run, so 5d
        /// proxy data for a link instance can find and replace it; e.g. Id "L#E" is stored under
        /// "E".
        /// </summary>
        private Dictionary<string, XmlNode> _xmlNodesCacheForRvtLinks;

        /// <summary>
        /// Levels, layer widths and their unit labels are written in millimetres through this unit.
        /// </summary>
        private ForgeTypeId _mmUnitType = UnitTypeId.Millimeters;

        /// <summary>
        /// Names already written or deliberately excluded for the element being processed;
        /// ProcessElement seeds it and CreateParametersNode clears it when done.
        /// </summary>
        private HashSet<string> _paramNames;

        #endregion

        #region Properties

        public string Description => _description;

        public string EstimateNo => _estimateNo;

        #endregion

        #region Public methods

        /// <summary>
        /// Парсит элемент в XmlNode
        /// </summary>
        /// <returns></returns>
        [CanBeNull]
        public XmlDocument ParseElementsToXml(ICollection<ElementId> selectedIds, Document revitDoc, bool exportToDb = false,
            bool forNormsExport = false, string estimateNo = null, string description = null)
        {
            // Unless exporting for norms, an estimate number is proposed from the distinct
            // non-blank numbers of the selection's norms elements and used only when exactly one
            // exists. For example {"12", "12", ""} proposes "12", and {"12", "14"} proposes an
            // empty string. Closing either dialog without confirming returns null and nothing is
            // exported. For norms export the caller's estimateNo is taken as passed, with no
            // dialog.
            if (!forNormsExport)
            {
                var computedEstimateNos = new List<string>(SelectionModel.GetElementsNorms(revitDoc, selectedIds, true)
                    .Select(id => revitDoc.GetElement(id).GetNormsElement())
                    .Select(e => e.EstimateNo)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct().ToList());
                estimateNo = computedEstimateNos.Count() == 1 ? computedEstimateNos.First() : string.Empty;
                
                // Saving to the database uses the dialog that also asks for a description; only
                // this branch assigns _description.
                if (exportToDb)
                {
                    var estimateNoAndDbSaveDlg = new EstimateNoAndDbSaveDialog {EstimateNo = estimateNo};
                    // GetValueOrDefault turns a null dialog result into false, so only an explicit
                    // confirmation continues.
                    if (!estimateNoAndDbSaveDlg.ShowDialog().GetValueOrDefault()) return null;
                    estimateNo = estimateNoAndDbSaveDlg.EstimateNo.Trim();
                    _description = estimateNoAndDbSaveDlg.Description;
                }
                else
                {
                    var estimateNoDlg = new EstimateNoDialog {EstimateNo = estimateNo};
                    if (estimateNoDlg.ShowDialog().GetValueOrDefault()) estimateNo = estimateNoDlg.EstimateNo.Trim();
                    else return null;
                }
            }

            // Kept for the whole run, because ProcessElement and CreateNormNodes read it for every
            // element.
            _estimateNo = estimateNo;
            return ParseElementsToXmlWithProgressDlg(selectedIds, revitDoc, forNormsExport);
        }

        // Start of showing the progress dialog
        private XmlDocument ParseElementsToXmlWithProgressDlg(ICollection<ElementId> selectedIds, Document revitDoc, bool forNormsExport)
        {
            // The dialog handler receives no arguments, so the inputs are stored in fields.
            // Clearing the previous result makes a cancelled or failed run return null rather than
            // an older document.
            _elementIds = selectedIds;
            _revitDoc = revitDoc;
            _forNormsExport = forNormsExport;
            _resultXmlDoc = null;

            // StepCount starts at one step per selected id; MakeParsing later adds ten per
            // exportable schedule.
            var progressDialog = new ProgressDialog
            {
                Title = "Экспорт элементов в XML-файл",
                CurrentProcess = "Начинаем экспорт...",
                StepCount = selectedIds.Count
            };

            // The export runs inside the ContentRendered handler while ShowDialog blocks, and the
            // result is read from the field once ShowDialog returns.
            progressDialog.ContentRendered += OnProgressAppeared;
            progressDialog.ShowDialog();

            return _resultXmlDoc;
        }

        private void OnProgressAppeared(object sender, EventArgs e)
        {
            ProgressDialog progressDialog;
            // The export needs the dialog itself to report progress and cancellation, so any other
            // sender is treated as an error.
            if ((progressDialog = sender as ProgressDialog) == null)
                throw new Exception("Не удалось создать диалог прогресса!");

            _resultXmlDoc = MakeParsing(_elementIds, _revitDoc, _forNormsExport, progressDialog);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds the output in a fixed order: the skeleton from XmlFileCreator, then elements,
        /// levels, project information and schedules. Cancellation is checked after elements, after
        /// levels and project information, and after schedules; each time it finishes the dialog
        /// unsuccessfully and returns null. skipIgnoredLayers carries the norms-export flag and
        /// decides whether elements whose norms element yields nothing are dropped.
        /// </summary>
        private XmlDocument MakeParsing(ICollection<ElementId> selectedIds, Document revitDoc, bool skipIgnoredLayers,
            ProgressDialog progressDialog = null)
        {
            var doc = XmlFileCreator.CreateXmlDocument(revitDoc);
            if (doc == null) return null;

            // The skeleton must already contain a Document root with an Elements child; nothing
            // here creates them.
            var rootNode = doc.SelectSingleNode(_nodeDocumentName);
            var nodeElements = rootNode.SelectSingleNode(_nodeElementsName);
            
            var counter = 0;

            // Fresh caches for this run. Both are dropped right after the element pass, since
            // levels, project parameters and schedules do not use them.
            _elementIdCache = new Dictionary<string, HashSet<string>>();
            _xmlNodesCacheForRvtLinks = new Dictionary<string, XmlNode>();

            var schedules = new List<ViewSchedule>();
            // Ids that do not resolve to a ViewSchedule are skipped, so schedules.Count can be
            // smaller than the number of ids.
            var scheduleIds = revitDoc.GetSchedulesForExportIds();
            var hasSchedules = scheduleIds.Any();
            if (hasSchedules)
            {
                foreach (var scheduleId in scheduleIds)
                {
                    ViewSchedule schedule = revitDoc.GetElement(scheduleId) as ViewSchedule;
                    if (schedule != null)
                    {
                        schedules.Add(schedule);
                    }
                }

                if (progressDialog != null)
                {
                    // Each kept schedule adds ten steps; e.g. 100 selected ids and 3 schedules
                    // give a StepCount of 130.
                    progressDialog.StepCount += schedules.Count * 10;
                }
            }

            // counter is passed by reference through the element walk and later to the schedule
            // export, so all of them share one running step index.
            ProcessElementsForDocument(revitDoc, selectedIds, nodeElements, skipIgnoredLayers, null, progressDialog, ref counter);

            _elementIdCache = null;
            _xmlNodesCacheForRvtLinks = null;

            if (progressDialog?.ProcessCancelled == true)
            {
                progressDialog.Finish(false);
                return null;
            }

            progressDialog?.UpdateStatus("Импорт уровней...", selectedIds.Count);
            // Every level of the host document is written, not only the levels used by the
            // selection.
            var nodeLevels = rootNode.AddNode(_nodeLevelsName);
            // Выгрузка уровней в XML-файл
            foreach (var elemLevel in new FilteredElementCollector(revitDoc).OfClass(typeof(Level)).OfType<Level>())
            {
                CreateLevelXmlInfo(nodeLevels, elemLevel);
            }

            var nodeProjParams = rootNode.AddNode("ObjectParameters");
            // Every project information parameter except the two category ones and DOOR_NUMBER
            // goes to CreateParameterXmlInfo. Shared and project parameters have positive ids that
            // match none of the three, so they pass through. Nothing here checks names against
            // _paramNames, so same-named parameters are not suppressed.
            foreach (Parameter par in revitDoc.ProjectInformation.Parameters)
            {
                if ((BuiltInParameter)par.Id.Value is not BuiltInParameter.ELEM_CATEGORY_PARAM_MT
                        and not BuiltInParameter.ELEM_CATEGORY_PARAM
                        and not BuiltInParameter.DOOR_NUMBER)
                {
                    CreateParameterXmlInfo(nodeProjParams, par, revitDoc.ProjectInformation, false);
                }
            }

            if (progressDialog?.ProcessCancelled == true)
            {
                progressDialog.Finish(false);
                return null;
            }

            if (hasSchedules)
            {
                progressDialog?.UpdateStatus("Импорт спецификаций...", selectedIds.Count);
                // The schedule export receives the same counter, continuing from where the element
                // pass stopped.
                SpecToXmlExporter.CreateSpecificationsSection(revitDoc, schedules, rootNode, ref counter, progressDialog);

                if (progressDialog?.ProcessCancelled == true)
                {
                    progressDialog.Finish(false);
                    return null;
                }
            }

            progressDialog?.Finish(true);
            return doc;
        }

        private void ProcessElementsForDocument(Document revitDoc, ICollection<ElementId> selectedIds, XmlNode nodeElements, bool skipIgnoredLayers, [CanBeNull] string parentLinkInstId, ProgressDialog progressDialog, ref int counter)
        {
            // Elements are deduplicated per document title, so a linked document gets its own set
            // and a UniqueId in the host is kept apart from one in a link.
            if (!_elementIdCache.ContainsKey(revitDoc.Title))
            {
                _elementIdCache.Add(revitDoc.Title, new HashSet<string>());
            }

            // Read once per document walk. When it is off, link instances are written as plain
            // elements and their documents are not entered.
            var bShouldUploadFiles = SettingsHolder.UploadLinkedFiles;

            // ArrangeElements fixes the order: top-level groups, nested groups, assemblies, then
            // everything else. Because of the duplicate cache, an element first reached through a
            // group is not written again when met on its own.
            foreach (var element in ArrangeElements(selectedIds, revitDoc))
            {
                ProcessElementRecursively(element, nodeElements, true, skipIgnoredLayers, parentLinkInstId);
                // The type must match exactly. Only a RevitLinkInstance with upload enabled is
                // expanded, after the instance itself has gone through ProcessElementRecursively.
                if (element.GetType() == typeof(RevitLinkInstance) && bShouldUploadFiles)
                {
                    var linkedInstance = element as RevitLinkInstance;
                    var linkedDoc = linkedInstance.GetLinkDocument();
                    // A link without a loaded document stays a plain element; continue also skips
                    // the progress update for it.
                    if (linkedDoc == null) continue;

                    // Optional 5d proxy kept on the link instance's norms element. Its Elements
                    // are matched to linked nodes by full Id, which includes this instance's
                    // UniqueId.
                    var rvtLinkProxy = linkedInstance.GetNormsElement()?.GetNormsElementProxy();

                    // The linked document was already expanded, so its stored nodes are
                    // deep-copied into the output instead of walking the document again. The
                    // stored nodes are the ones written before any proxy replacement, so each copy
                    // starts from plain linked data.
                    if (_linkedNodes.ContainsKey(linkedDoc.Title))
                    {
                        foreach (var node in _linkedNodes[linkedDoc.Title])
                        {
                            // A copy for instance L2 rewrites the first segment of Id and
                            // ParentId. Id "L1#E7" becomes "L2#E7", ParentId "L1#G3" becomes
                            // "L2#G3", and a ParentId of just "L1" becomes "L2".
                            var revitLinkNodeClone = nodeElements.OwnerDocument.ImportNode(node, true);
                            var clonedAttId = revitLinkNodeClone.GetAttributeValue(_attElemId).Split('#');
                            clonedAttId[0] = linkedInstance.UniqueId;
                            string newAttId = string.Join("#", clonedAttId);
                            revitLinkNodeClone.Attributes[_attElemId].Value = newAttId;
                            var clonedParentId = revitLinkNodeClone.GetAttributeValue("ParentId").Split('#');
                            clonedParentId[0] = linkedInstance.UniqueId;
                            string newParentId = string.Join("#", clonedParentId);
                            revitLinkNodeClone.Attributes["ParentId"].Value = newParentId;

                            // The key drops the instance prefix, so copies for different instances
                            // look up the same cache entry; the proxy element is then matched by
                            // the full rewritten Id.
                            string key = string.Join("#", clonedAttId.Skip(1));
                            if (_xmlNodesCacheForRvtLinks.ContainsKey(key))
                            {
                                var proxy5d = rvtLinkProxy?.Elements?.FirstOrDefault(n => n.Id == newAttId);
                                if (proxy5d != null)
                                {
                                    revitLinkNodeClone = Clone5dNode(nodeElements, revitLinkNodeClone, proxy5d);
                                }
                            }
                            nodeElements.AppendChild(revitLinkNodeClone);
                        }
                        // Skips both the first-time expansion below and the progress update for
                        // this instance.
                        continue;    
                    }
                    
                    // Registering the title before the walk is what makes ProcessElement record
                    // the linked nodes into this list.
                    _linkedNodes.Add(linkedDoc.Title, new List<XmlNode>());
                    
                    // The whole physical content of the link is exported rather than a selection,
                    // and the instance UniqueId becomes the prefix of every Id and ParentId.
                    var linkedIds = SelectionModel.SelectAllPhysicalElementIds(linkedDoc, false);
                    ProcessElementsForDocument(linkedDoc, linkedIds, nodeElements, skipIgnoredLayers, linkedInstance.UniqueId, progressDialog, ref counter);

                    // After the first expansion, each proxy entry replaces its matching node with
                    // a version carrying the proxy's norms, colors and user parameters. A null
                    // Elements collection gives a null count, which fails the > 0 test.
                    if (rvtLinkProxy != null)
                    {
                        var proxyElementsCount = rvtLinkProxy.Elements?.Count;
                        if (proxyElementsCount > 0)
                        {
                            foreach (var proxy in rvtLinkProxy.Elements!)
                            {
                                var idParts = proxy.Id.Split('#');
                                var key = string.Join("#", idParts.Skip(1));
                                if (_xmlNodesCacheForRvtLinks.ContainsKey(key))
                                {
                                    var node = _xmlNodesCacheForRvtLinks[key];
                                    var newNode = Clone5dNode(nodeElements, node, proxy);
                                    // ReplaceChild swaps the node in the output only; _linkedNodes
                                    // still holds the original, so copies for later instances do
                                    // not inherit this instance's proxy data.
                                    nodeElements.ReplaceChild(newNode, node);
                                }
                            }
                        }
                    }
                }
                
                // counter advances once for each top-level element of every walked document,
                // linked ones included, unless the element ended the iteration early with
                // continue.
                progressDialog?.UpdateStatus("Экспорт элементов...", counter++);
                // Returning here leaves only this document's loop; an outer host walk stops at its
                // own check right after its next update.
                if (progressDialog is {ProcessCancelled: true}) return;
            }
        }

        /// <summary>
        /// Rebuilds a node from its serialized form with the proxy's 5d data. The rebuilt node
        /// belongs to a separate XmlDocument, so it is imported into the output document. The
        /// xmlns:xsd and xmlns:xsi declarations are removed when the rebuilt root carries them.
        /// </summary>
        private static XmlNode Clone5dNode(XmlNode nodeElements, XmlNode clonedNode, NormsElementProxy proxy5d)
        {
            // применяем параметры 5d
            var newXmlNode = CreateTargetNodeWithProxyNorms(proxy5d, clonedNode);
            clonedNode = nodeElements.OwnerDocument.ImportNode(newXmlNode, true);
            var xsdAttr = clonedNode.Attributes["xmlns:xsd"];
            if (xsdAttr != null) clonedNode.Attributes.Remove(xsdAttr);
            var xsiAttr = clonedNode.Attributes["xmlns:xsi"];
            if (xsiAttr != null) clonedNode.Attributes.Remove(xsiAttr);
            return clonedNode;
        }

        /// <summary>
        /// Round trip through the shared norms model. The node's XML is deserialized into a
        /// Common5d.Norms.Element, and the proxy's colors and norms overwrite the element's own.
        /// User parameters and layer user parameters are merged in, and the result is serialized
        /// and parsed into a fresh XmlDocument whose root is returned. Returns null when the node
        /// cannot be deserialized.
        /// </summary>
        private static XmlNode CreateTargetNodeWithProxyNorms(NormsElementProxy proxy5d, XmlNode sourceNode)
        {
            var element = XmlUtils.DeserializeFromXml<Common5d.Norms.Element>(sourceNode.OuterXml);
            if (element == null) return null;

            element.Colors = proxy5d.Colors;
            element.Norms = proxy5d.Norms;

            // Proxy user parameters are added only under names the element does not already have
            // as user parameters; e.g. own {A} and proxy {A, B} add only B.
            if (proxy5d.UserParameters?.Count > 0)
            {
                var hashParamOwn = element.Parameters
                    .Where(p => p.IsUserParameter)
                    .Select(p => p.Name)
                    .ToHashSet();

                foreach (var param in proxy5d.UserParameters)
                {
                    if (!hashParamOwn.Contains(param.Name))
                    {
                        element.Parameters.Add(param);
                    }
                }
            }

            // Layer user parameters are appended to the own layer with the same LayerId without
            // any name check; proxy layers with no matching own layer are ignored.
            if (proxy5d.Layers?.Count > 0)
            {
                foreach (var layer in proxy5d.Layers)
                {
                    if (!layer.HasUserParameters) continue;
                    var hashOwnParamsLayer = layer.Parameters.Where(p => p.IsUserParameter).ToHashSet();
                    var ownLayer = element.GetLayers().FirstOrDefault(l => l.LayerId == layer.LayerId);
                    ownLayer?.Parameters.AddRange(hashOwnParamsLayer);
                }
            }

            var xmlString = XmlUtils.SerializeToXml(element);

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);

            return xmlDocument.DocumentElement;
        }

        /// <summary>
        /// Orders the selection for the walk. Groups whose own GroupId is invalid, meaning they are
        /// not inside another group, come first. Nested groups, assembly instances and all
        /// remaining elements follow. The queries are lazy and are evaluated when the caller
        /// enumerates, and ids that resolve to null end up in the last part.
        /// </summary>
        private IEnumerable<Element> ArrangeElements(ICollection<ElementId> sourceCollection, Document revitDoc)
        {
            var all = sourceCollection.Select(id => revitDoc.GetElement(id));
            var groups = all.Where(e => e is Group);
            all = all.Except(groups);
            var emptyGroups = groups.Where(e => e.GroupId == ElementId.InvalidElementId);
            groups = groups.Except(emptyGroups);
            var assemblies = all.Where(e => e is AssemblyInstance);
            all = all.Except(assemblies);
            return emptyGroups.Concat(groups).Concat(assemblies).Concat(all);
        }

        /// <summary>
        /// Writes the element, then its members. Physical group and assembly members are walked
        /// recursively, stacked-wall members one level deep, and family sub-components recursively.
        /// includeStackWalls is false for group and assembly members, so a stacked wall reached
        /// that way does not write its parts here; sub-components always pass true.
        /// </summary>
        private void ProcessElementRecursively(Element element, XmlNode nodeElements, bool includeStackWalls, bool skipIgnoredLayers, [CanBeNull] string parentLinkInstId)
        {
            // Returns without writing for null, deleted or otherwise invalid elements, which also
            // covers ids that no longer resolve.
            if (element == null || nodeElements == null || !element.IsValidObject) return;

            ProcessElement(element, nodeElements, skipIgnoredLayers, parentLinkInstId);

            if (element.GetType() == typeof(Group))
            {
                // Only members for which IsPhysicalElement holds are walked; the rest of the group
                // is skipped.
                var childElements = (element as Group).GetMemberIds().Select(mId => element.Document.GetElement(mId)).ToList();

                foreach (var child in childElements)
                {
                    if (child.IsPhysicalElement())
                    {
                        ProcessElementRecursively(child, nodeElements, false, skipIgnoredLayers, parentLinkInstId);
                    }
                }
            }
            else if (element.GetType() == typeof(AssemblyInstance))
            {
                var childElements = (element as AssemblyInstance).GetMemberIds().Select(mId => element.Document.GetElement(mId));

                foreach (var child in childElements)
                {
                    if (child.IsPhysicalElement())
                    {
                        ProcessElementRecursively(child, nodeElements, false, skipIgnoredLayers, parentLinkInstId);
                    }
                }
            }
            else if (includeStackWalls && element.GetType() == typeof(Wall))
            {
                var wallElem = element as Wall;
                if (wallElem.IsStackedWall)
                {
                    var members = wallElem.GetStackedWallMemberIds().Select(mId => element.Document.GetElement(mId)).ToList();

                    foreach (var member in members)
                    {
                        // Stacked-wall members go straight to ProcessElement, so their own members
                        // and sub-components are not walked.
                        ProcessElement(member, nodeElements, skipIgnoredLayers, parentLinkInstId);
                    }
                }
            }

            // Sub-components are visited for every family instance, including group and assembly
            // members, and without the physical-element filter.
            if (element is FamilyInstance)
            {
                var subElementsSet = (element as FamilyInstance).GetSubComponentIds();
                if (subElementsSet.Count > 0)
                {
                    foreach (var subElementId in subElementsSet)
                    {
                        var subElem = element.Document.GetElement(subElementId);
                        // для вложенных элементов всегда вкл. возможность брать слоистые объекты
                        ProcessElementRecursively(subElem, nodeElements, true, skipIgnoredLayers, parentLinkInstId);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the room of a family instance in the given phase. It tries the Room, FromRoom and
        /// ToRoom properties in that order and calls the phase-specific getter for the first one
        /// that is non-null. Non-family elements give null, and a failing lookup is logged at debug
        /// level and also gives null.
        /// </summary>
        [CanBeNull]
        private static Room GetRoomFromElement(Element element, Phase phase)
        {
            if (!(element is FamilyInstance instance))
                return null;

            Room room = null;
            try
            {
                if (instance.Room != null)
                {
                    room = instance.get_Room(phase);
                }
                else if (instance.FromRoom != null)
                {
                    room = instance.get_FromRoom(phase);
                }
                else if (instance.ToRoom != null)
                {
                    room = instance.get_ToRoom(phase);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Attempt to get room from {phase} failed with exception {ex.Message}");
            }
            return room;
        }

        /// <summary>
        /// Constraint and highlight-reference categories are always ignored; categories reported
        /// disabled are ignored too unless checkDisabled is false.
        /// </summary>
        public static bool IsLoadIgnoredCategory(Category category, bool checkDisabled = true)
        {
            var enumCategory = category.GetBuiltInCategory();
            return enumCategory == BuiltInCategory.OST_Constraints
                   || enumCategory == BuiltInCategory.OST_HighlightReferences
                   || (checkDisabled && category.IsDisabled());
        }

        #region  Parameters

        /// <summary>
        /// Fills the element's Parameters node in a fixed order: room and phase values, instance
        /// parameters, type parameters, then compound layers with painted-material quantities or a
        /// numbered material list. Each successfully written name goes into _paramNames, so an
        /// instance value wins over a type value of the same name. Errors are logged and rethrown,
        /// and _paramNames is cleared in every case.
        /// </summary>
        private void CreateParametersNode(XmlNode elementNode, Element element)
        {
            if (element == null || element.Document == null) return;

            var parNode = elementNode.AddNode("Parameters");

            try
            {
                // Runs first so its names block same-named generic parameters below.
                CreateSpecialParamNodes(element, parNode);

                // create XmlNodes with parameters
                foreach (Parameter par in element.Parameters)
                {
                    var definition = par.Definition;
                    // A name is recorded only when a node was actually written, so a name whose
                    // instance value was empty can still be filled from the type.
                    if (definition != null && !_paramNames.Contains(definition.Name) && CreateParameterXmlInfo(parNode, par, element, false))
                    {
                        _paramNames.Add(definition.Name);
                    }
                }

                // type parameters
                var typeParam = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
                if (typeParam != null)
                {
                    var typeId = typeParam.AsElementId();
                    // Elements whose type parameter holds an invalid id contribute instance
                    // parameters only.
                    if (typeId != ElementId.InvalidElementId)
                    {
                        var elementType = element.Document.GetElement(typeId);
                        if (elementType != null)
                        {
                            foreach (Parameter par in elementType.Parameters)
                            {
                                var definition = par.Definition;
                                if (definition != null && !_paramNames.Contains(definition.Name) && CreateParameterXmlInfo(parNode, par, element, false))
                                {
                                    _paramNames.Add(definition.Name);
                                }
                            }
                        }
                    }
                }

                // write compound structure
                var hostObjAttributes = element.GetHostObjAttributes();
                // Host objects get a synthetic Структура parameter with one Layer node per
                // compound layer; FindLayersNode later finds it by Name and Type both equal to
                // Структура.
                if (hostObjAttributes != null)
                {
                    var strNode = parNode.AddNode("Parameter");
                    strNode.AddAttribute("Name", "Структура");
                    strNode.AddAttribute("Type", "Структура");
                    CreateLayersStructureXmlInfo(strNode, hostObjAttributes, element);

                    // Painted materials add only quantity parameters, placed directly under
                    // Parameters.
                    var paintedMaterials = element.GetPaintedMaterials();
                    foreach (var material in paintedMaterials)
                    {
                        CreateMaterialQuantityParams(parNode, element, material);
                    }
                }
                else if (element.CanContainsMaterials())
                {
                    // The return value is not used; on failure, the materials written so far stay
                    // in place.
                    TryRetrieveMaterialsFromElement(element, parNode);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("CreateParametersNode", e);
                throw;
            }
            finally
            {
                if (_paramNames != null && _paramNames.Any())
                {
                    _paramNames.Clear();
                }
            }
        }
        
        /// <summary>
        /// Writes the element's own materials, then its painted ones, sharing one counter across
        /// both lists; e.g. two own and one painted material become Материал 1, 2 and 3. Only
        /// Revit's InvalidOperationException is caught and turned into false; other exceptions
        /// reach CreateParametersNode.
        /// </summary>
        private bool TryRetrieveMaterialsFromElement(Element element, XmlNode paramsNode)
        {
            try
            {
                var materialIds = element.GetMaterialIds(false);
                int materialsCount = 1;
                foreach (var matId in materialIds)
                {
                    var material = element.Document.GetElement(matId) as Material;
                    if (material != null)
                    {
                        ProcessElementMaterial(paramsNode, element, material, ref materialsCount);
                    }
                }

                var paintedMaterialIds = element.GetMaterialIds(true);
                foreach (var matId in paintedMaterialIds)
                {
                    var material = element.Document.GetElement(matId) as Material;
                    if (material != null)
                    {
                        ProcessElementMaterial(paramsNode, element, material, ref materialsCount);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
            {
                Logger.ErrorException("CreateParametersNode", $"Не удалось получить материалы из элемента {element.Name}", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds one numbered material parameter with its properties as Property children, plus the
        /// material's quantity parameters as siblings under paramsNode. The counter is incremented
        /// after its value is used in the name.
        /// </summary>
        private void ProcessElementMaterial(XmlNode paramsNode, Element element, Material material, ref int materialsCounter)
        {
            var materialNode = paramsNode.AddNode("Parameter");
            materialNode.AddAttribute("Name", $"Материал {materialsCounter++}");
            materialNode.AddAttribute("Type", "Material");
            materialNode.AddAttribute("Value", material.Name); 
            materialNode.AddAttribute("Unit", string.Empty);

            if (element != null && element.Category != null)
                ParseMaterialParameters(materialNode, element, material);

            CreateMaterialQuantityParams(paramsNode, element, material);
        }

        /// <summary>
        /// Writes values that are looked up rather than read from one parameter. These are a room
        /// name for each phase in which the element has one, named Помещение_ plus the phase name,
        /// and the names of the created and demolished phases. The display string of the parameter
        /// read via HOST_FLIPPED is written too. Every name written is added to _paramNames so the
        /// generic loop does not repeat it, and names fall back to fixed labels when the definition
        /// has none.
        /// </summary>
        private void CreateSpecialParamNodes(Element element, XmlNode paramsNode)
        {
            // parse phase specific information
            foreach (Phase phase in element.Document.Phases)
            {
                var room = GetRoomFromElement(element, phase);
                if (room != null)
                {
                    var roomNode = paramsNode.AddNode("Parameter");
                    var roomParamName = $"Помещение_{phase.Name}";
                    _paramNames.Add(roomParamName);
                    roomNode.AddAttribute("Name", $"Помещение_{phase.Name}");
                    roomNode.AddAttribute("Value", room.Name);
                    roomNode.AddAttribute("Unit", string.Empty);
                }
            }

            var createdStagePar = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
            if (createdStagePar != null)
            {
                var stageCreatedId = createdStagePar.AsElementId();
                // An invalid phase id means no phase is set, and nothing is written for it.
                if (stageCreatedId != ElementId.InvalidElementId)
                {
                    var stageCreatedElement = element.Document.GetElement(stageCreatedId);
                    var newParamNode = paramsNode.AddNode("Parameter");
                    var defName = createdStagePar.Definition?.Name;
                    if (string.IsNullOrEmpty(defName))
                        defName = "Стадия возведения";
                    _paramNames.Add(defName);

                    newParamNode.AddAttribute("Name", defName);
                    newParamNode.AddAttribute("Type", UnitTypeNames.Text);
                    newParamNode.AddAttribute("Value", stageCreatedElement.Name);
                    newParamNode.AddAttribute("Unit", string.Empty);
                }
            }

            var demolishedStagePar = element.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            if (demolishedStagePar != null)
            {
                var stageDemolishId = demolishedStagePar.AsElementId();
                if (stageDemolishId != ElementId.InvalidElementId)
                {
                    var stageDemolishElement = element.Document.GetElement(stageDemolishId);
                    var newParamNode = paramsNode.AddNode("Parameter");
                    var defName = demolishedStagePar.Definition?.Name;
                    if (string.IsNullOrEmpty(defName))
                        defName = "Стадия сноса";
                    _paramNames.Add(defName);

                    newParamNode.AddAttribute("Name", defName);
                    newParamNode.AddAttribute("Type", UnitTypeNames.Text);
                    newParamNode.AddAttribute("Value", stageDemolishElement.Name);
                    newParamNode.AddAttribute("Unit", string.Empty);
                }
            }

            var hostCategoryPar = element.get_Parameter(BuiltInParameter.HOST_FLIPPED);
            if (hostCategoryPar != null)
            {
                var newParamNode = paramsNode.AddNode("Parameter");
                var defName = hostCategoryPar.Definition?.Name;
                if (string.IsNullOrEmpty(defName))
                    defName = "Категория основы";
                _paramNames.Add(defName);

                newParamNode.AddAttribute("Name", defName);
                newParamNode.AddAttribute("Type", UnitTypeNames.Text);
                newParamNode.AddAttribute("Value", hostCategoryPar.AsValueString());
                newParamNode.AddAttribute("Unit", string.Empty);
            }
        }

        /// <summary>
        /// Writes one parameter as a child node and returns true only when a node was written.
        /// Parameters without a value or name, image references, and parameters with an empty data
        /// type (unless stored as an element id) are rejected up front. isMaterial chooses Property
        /// nodes for material properties and Parameter nodes otherwise, and any exception is logged
        /// and reported as false.
        /// </summary>
        private bool CreateParameterXmlInfo(XmlNode parentNode, Parameter par, Element element, bool isMaterial)
        {
            if (par == null || element == null || !par.HasValue) return false;
            var def = par.Definition;

            var parName = def?.Name;
            if (string.IsNullOrEmpty(parName)) return false;

            var dataType = def.GetDataType();
            if ((dataType.Empty() && par.StorageType != StorageType.ElementId)
                || dataType == SpecTypeId.Reference.Image)
                return false;

            var bCreated = false;
            try
            {
                var parValue = string.Empty;
                var parUnit = string.Empty;

                switch (par.StorageType)
                {
                    case StorageType.Double:
                        var internalValue = par.AsDouble();
                        // Zero doubles leave the value empty, so no node is written; a parameter
                        // holding 0.0 is never exported.
                        if (Math.Abs(internalValue) > 0)
                        {
                            if (par.HasDisplayUnitType())
                            {
                                var unitType = par.GetUnitTypeId();
                                // Internal values are converted to the parameter's display unit;
                                // e.g. an internal length of 3.28084 ft shown in millimetres
                                // becomes about 1000.
                                parValue = ConvertParameterValueToStringInDisplayUnits(internalValue, unitType);
                                parUnit = unitType.ConvertUnitTypeToString();
                                // When the unit has no text of its own, everything after the first
                                // space of the formatted value is used; e.g. "12.5 m²" gives "m²",
                                // and a value without a space leaves the unit empty.
                                if (string.IsNullOrEmpty(parUnit))
                                {
                                    var valueString = par.AsValueString();
                                    int unitSeparator = valueString.IndexOf(" ");
                                    if (unitSeparator >= 0)
                                    {
                                        parUnit = valueString.Substring(unitSeparator + 1);
                                    }
                                }
                            }
                            else
                            {
                                // Without a display unit, the raw internal value is written using
                                // the current culture's number formatting.
                                parValue = internalValue.ToString();
                            }
                        }
                        break;

                    case StorageType.String:
                        parValue = par.AsString();
                        break;

                    case StorageType.Integer:
                        // Yes/No values become the strings True or False, and any non-zero integer
                        // counts as True.
                        if (dataType == SpecTypeId.Boolean.YesNo)
                        {
                            if (par.AsInteger() == 0)
                                parValue = false.ToString();
                            else
                                parValue = true.ToString();
                        }
                        else
                            parValue = par.AsInteger().ToString();
                        break;

                    case StorageType.ElementId:
                        // Element id values are written as Revit formats them for display.
                        parValue = par.AsValueString();
                        break;

                    default:
                        break;
                }

                // A null or empty value string means no node is written and the result stays
                // false.
                if (!string.IsNullOrEmpty(parValue))
                {
                    var newParamNode = parentNode.AddNode(isMaterial ? "Property" : "Parameter");
                    newParamNode.AddAttribute("Name", parName);
                    newParamNode.AddAttribute("Type", dataType.ConvertSpecTypeIdToString());
                    newParamNode.AddAttribute("Value", parValue);
                    newParamNode.AddAttribute("Unit", parUnit);

                    // Material references are resolved by CreateMaterialParamsXmlNode, which also
                    // adds properties and quantities; when no material is found, the node is taken
                    // out again.
                    if (dataType == SpecTypeId.Reference.Material)
                    {
                        if (!CreateMaterialParamsXmlNode(newParamNode, par, element))
                        {
                            parentNode.RemoveChild(newParamNode);
                            return true;
                        }
                    }
                    bCreated = true;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("XmlDocumentCreator.CreateParameterXmlInfo", $"Исключение при обработке параметра: Name - {parName}\n Type - {dataType}\n Id - {par.Id}", ex);
                bCreated = false;
            }

            return bCreated;
        }


        #endregion

        /// <summary>
        /// Writes one element node unless its UniqueId was already handled for its document, it has
        /// no category, or the category is ignored. The node gets category, family, type, Id, level
        /// and parent attributes, then parameters, the export-wide estimate number and norms. In
        /// norms export, an element whose norms element yields nothing is removed again. Finally,
        /// elements from links are indexed by the Id part after the first '#'.
        /// </summary>
        private void ProcessElement(Element element, XmlNode nodeElements, bool skipIgnoredLayers, [CanBeNull] string parentLinkInstId)
        {
            // The element is marked before the checks below, so an element skipped for its
            // category is not examined again when reached another way.
            if (_elementIdCache[element.Document.Title].Contains(element.UniqueId)) return;
            _elementIdCache[element.Document.Title].Add(element.UniqueId);

            var category = element.Category;
            if (category == null)
            {
                Logger.Info("XmlDocumentCreator.ProcessElement", $"Элемент с Id {element.Id} не имеет категории. Элемент пропущен.");
                return;
            }

            if (IsLoadIgnoredCategory(category))
            {
                Logger.Info("XmlDocumentCreator.ProcessElement", $"Элемент с Id {element.Id} принадлежит к одной из игнорируемых категорий. Элемент пропущен.");
                return;
            }

            var elemNode = nodeElements.AddNode(_nodeElementName);
            // Only elements written while a link is walked and its title is registered are stored
            // for cloning to later instances of that link.
            if (!string.IsNullOrEmpty(parentLinkInstId) && _linkedNodes.ContainsKey(element.Document.Title))
            {
                _linkedNodes[element.Document.Title].Add(elemNode);
            }

            var categoryValue = category.FullName();
            elemNode.AddAttribute("CategoryName", categoryValue);

            var enumCategory = category.GetBuiltInCategory();
            elemNode.AddAttribute("CategoryId", enumCategory.ToString());

            var strFamilyName = element.GetFamilyName();
            elemNode.AddAttribute("FamilyName", strFamilyName);

            var strTypeName = element.GetTypeName();
            elemNode.AddAttribute("TypeName", strTypeName);

            // An element E in a link whose instance has UniqueId L gets Id "L#E"; host elements
            // keep their plain UniqueId.
            var elementUniqueId = string.IsNullOrEmpty(parentLinkInstId)
                ? element.UniqueId
                : parentLinkInstId + "#" + element.UniqueId;
            elemNode.AddAttribute(_attElemId, elementUniqueId);

            var levelId = element.GetLevelIdEx();
            elemNode.AddAttribute(_attLevelId, levelId);

            string parentId = string.Empty;
            string parentType = string.Empty;
            // Parent priority: a family instance's super-component, else the containing group
            // (ParentType Group), else the assembly (ParentType Assembly). A sub-component's
            // ParentType stays empty.
            if (element is FamilyInstance)
            {
                parentId = (element as FamilyInstance).SuperComponent?.UniqueId ?? string.Empty;
            }

            if (string.IsNullOrEmpty(parentId))
            {
                if (element.GroupId != ElementId.InvalidElementId)
                {
                    parentId = element.Document.GetElement(element.GroupId)?.UniqueId ?? string.Empty;
                    parentType = "Group";
                }
                else if (element.AssemblyInstanceId != ElementId.InvalidElementId)
                {
                    parentId = element.Document.GetElement(element.AssemblyInstanceId)?.UniqueId ?? string.Empty;
                    parentType = "Assembly";
                }
            }
            
            if (!string.IsNullOrEmpty(parentLinkInstId))
            {
                // Linked parents are prefixed too; e.g. group G in link L gives "L#G", and a
                // linked element without a parent gets "L".
                parentId = string.IsNullOrEmpty(parentId) ? parentLinkInstId : parentLinkInstId + "#" + parentId;
            }

            elemNode.AddAttribute("ParentId", parentId);
            elemNode.AddAttribute("ParentType", parentType);

            // Seeded with the type, family and category labels so those built-in values are never
            // written as parameters, plus the category's disabled parameter names.
            _paramNames = new HashSet<string>
            {
                LabelUtils.GetLabelFor(BuiltInParameter.SYMBOL_NAME_PARAM),
                LabelUtils.GetLabelFor(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM),
                LabelUtils.GetLabelFor(BuiltInParameter.ELEM_CATEGORY_PARAM),
            };

            if (category.HasDisabledParameters())
            {
                var disabledParameters = category.GetDisabledParameters();
                foreach (var name in disabledParameters)
                {
                    _paramNames.Add(name);
                }
            }

            CreateParametersNode(elemNode, element);

            // Written after the parameters so that the Parameters child exists for
            // CreateEstimateNoParameterNode to find.
            if (!string.IsNullOrWhiteSpace(_estimateNo))
                CreateEstimateNoParameterNode(_estimateNo, elemNode);

            // сначала добавляем норматив. элементам
            var normElem = element.GetNormsElement();
            if (normElem != null)
            {
                if (normElem.Colors != 0)
                {
                    elemNode.AddAttribute("Colors", normElem.Colors);
                }

                var result = CreateNormNodes(normElem, elemNode, skipIgnoredLayers);
                // The node is dropped only in norms export; other exports keep it even when no
                // norms were written. Elements with no norms element at all are kept in both
                // modes.
                if (skipIgnoredLayers && !result)
                {
                    nodeElements.RemoveChild(elemNode);
                    // A removed node is not copied for later instances of the link either.
                    if (_linkedNodes.TryGetValue(element.Document.Title, out var linkedNodes))
                    {
                        linkedNodes.Remove(elemNode);
                    }
                    return;
                }
            }

            // Host elements have no '#' in their Id and are not indexed.
            var idParts = elementUniqueId.Split('#');
            if (idParts.Length > 1)
            {
                string key = string.Join("#", idParts.Skip(1));
                _xmlNodesCacheForRvtLinks.Add(key, elemNode);
            }
        }

        /// <summary>
        /// UnitUtils converts from Revit internal units, which are feet for lengths, to the given
        /// unit; the number is formatted with the current culture.
        /// </summary>
        private string ConvertParameterValueToStringInDisplayUnits(double val, ForgeTypeId unitType)
        {
            return UnitUtils.ConvertFromInternalUnits(val, unitType).ToString();
        }

        /// <summary>
        /// Writes one Level node per level with its ElementId, name and elevation in millimetres;
        /// e.g. an elevation of 10 internal feet is written as 3048 with unit мм.
        /// </summary>
        private void CreateLevelXmlInfo(XmlNode parentNode, Level elemLevel)
        {
            if (parentNode == null || elemLevel == null) return;

            var levelNode = parentNode.AddNode("Level");
            levelNode.AddAttribute(_attElemId, elemLevel.Id);
            levelNode.AddAttribute("Name", elemLevel.Name);
            levelNode.AddAttribute("Height", ConvertParameterValueToStringInDisplayUnits(elemLevel.Elevation, _mmUnitType));
            levelNode.AddAttribute("Unit", "мм");
        }

        /// <summary>
        /// Writes one Layer node per compound layer under the Структура node. Each gets LayerId,
        /// Function, a Толщина width in millimetres unless that name is disabled for the category,
        /// and its material name and properties. The material comes from the layer, or from
        /// compoundHolder.GetMaterial for the layer function when the layer id does not resolve.
        /// Quantities go to parentNode.ParentNode, the Parameters node, so they sit beside ordinary
        /// parameters.
        /// </summary>
        private void CreateLayersStructureXmlInfo(XmlNode parentNode, HostObjAttributes compoundHolder, Element hostElement)
        {
            var compoundStructure = compoundHolder.GetCompoundStructure();
            // Without a compound structure no Layer nodes are written and the Структура node stays
            // empty.
            if (compoundStructure == null) return;

            var doc = hostElement.Document;
            var disabledParameters = hostElement.Category.GetDisabledParameters();
            var widthName = "Толщина";
            var needWidthParam = !disabledParameters.Contains(widthName);

            foreach (var layer in compoundStructure.GetLayers())
            {
                var layerNode = parentNode.AddNode("Layer");
                layerNode.AddAttribute("LayerId", layer.LayerId);
                layerNode.AddAttribute("Function", layer.Function);
                if (needWidthParam)
                {
                    // добавляем сам параметр - чтобы категорию можно было вычислить
                    var widthNode = layerNode.AddNode("Property");
                    widthNode.AddAttribute("Name", widthName);
                    widthNode.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(layer.Width, _mmUnitType));
                    widthNode.AddAttribute("Type", SpecTypeId.Length.ConvertSpecTypeIdToTypeString());
                    widthNode.AddAttribute("Unit", _mmUnitType.ConvertUnitTypeToString());
                }

                var material = doc.GetElement(layer.MaterialId) as Material;
                if (material == null)
                    material = compoundHolder.GetMaterial(layer.Function);

                if (material != null)
                {
                    layerNode.AddAttribute("MaterialName", material.Name);
                    if (hostElement != null && hostElement.Category != null)
                        ParseMaterialParameters(layerNode, hostElement, material);
                    CreateMaterialQuantityParams(parentNode.ParentNode, hostElement, material);
                }
            }
        }

        /// <summary>
        /// Resolves a material-typed parameter to the referenced material. Failing that, it uses
        /// the category material of the parameter's element and sets the node's Value to that
        /// material's name. Returns false when neither exists, and the caller then removes the
        /// node. Properties are added to the material node and quantities to its parent.
        /// </summary>
        private bool CreateMaterialParamsXmlNode(XmlNode materialNode, Parameter par, Element parentElement)
        {
            if (materialNode == null || par == null || parentElement?.Document == null)
                return false;

            var materialId = par.AsElementId();
            var material = parentElement.Document.GetElement(materialId) as Material;

            if (material == null)
            {
                var category = par.Element.Category;
                if (category.Material != null)
                {
                    material = category.Material;
                    materialNode.AddAttribute("Value", material.Name);
                }
                else
                {
                    return false;
                }
            }

            if (par.Element != null && par.Element.Category != null)
                ParseMaterialParameters(materialNode, par.Element, material);

            CreateMaterialQuantityParams(materialNode.ParentNode, parentElement, material);

            return true;
        }

        /// <summary>
        /// Writes the material's parameters as Property children, skipping the material name and
        /// the host category's disabled parameters. A local list tracks names already written, so
        /// of two same-named parameters only the first that produces a node is kept.
        /// </summary>
        private void ParseMaterialParameters(XmlNode materialNode, Element hostElement, Material materialElement)
        {
            var disabledParameters = new List<string> { LabelUtils.GetLabelFor(BuiltInParameter.MATERIAL_NAME) };
            disabledParameters.AddRange(hostElement.Category.GetDisabledParameters());

            foreach (Parameter par in materialElement.Parameters)
            {
                var definition = par.Definition;
                if (definition == null || disabledParameters.Contains(definition.Name)) continue;

                if (CreateParameterXmlInfo(materialNode, par, materialElement, true))
                {
                    disabledParameters.Add(definition.Name);
                }
            }
        }

        /// <summary>
        /// Adds up to three quantity parameters for one material on the host: volume in cubic
        /// metres, and area and painted surface area in square metres, named after the material
        /// with fixed suffixes. Zero values are omitted and names already in _paramNames are
        /// skipped, so a material reached through several layers or lists is counted once per
        /// element. Each quantity has its own try, so one failing query does not block the others.
        /// </summary>
        private void CreateMaterialQuantityParams(XmlNode elementNode, Element hostElement, Material materialElement)
        {
            var areaUom = UnitTypeId.SquareMeters;
            var volumeUom = UnitTypeId.CubicMeters;

            try
            {
                var materialVolume = hostElement.GetMaterialVolume(materialElement.Id);
                if (materialVolume > 0)
                {
                    var strVolumeParamName = materialElement.Name + ".Объем_материала";
                    if (!_paramNames.Contains(strVolumeParamName))
                    {
                        var volumeParam = elementNode.AddNode("Parameter");
                        volumeParam.AddAttribute("Name", strVolumeParamName);
                        // An internal volume of 1 cubic foot becomes about 0.0283 cubic metres.
                        volumeParam.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(materialVolume, volumeUom));
                        volumeParam.AddAttribute("Type", SpecTypeId.Volume.ConvertSpecTypeIdToTypeString());
                        volumeParam.AddAttribute("Unit", volumeUom.ConvertUnitTypeToString());
                        _paramNames.Add(strVolumeParamName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("CreateMaterialQuantityParams", "Failed to get material volume", ex);
            }

            try
            {
                var materialArea = hostElement.GetMaterialArea(materialElement.Id, false);
                if (materialArea > 0)
                {
                    var strAreaParamName = materialElement.Name + ".Площадь_материала";
                    if (!_paramNames.Contains(strAreaParamName))
                    {
                        var areaParam = elementNode.AddNode("Parameter");
                        areaParam.AddAttribute("Name", strAreaParamName);
                        areaParam.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(materialArea, areaUom));
                        areaParam.AddAttribute("Type", SpecTypeId.Area.ConvertSpecTypeIdToTypeString());
                        areaParam.AddAttribute("Unit", areaUom.ConvertUnitTypeToString());
                        _paramNames.Add(strAreaParamName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("CreateMaterialQuantityParams", "Failed to get material area", ex);
            }

            try
            {
                var materialPaintedArea = hostElement.GetMaterialArea(materialElement.Id, true);
                if (materialPaintedArea > 0)
                {
                    var strPaintedAreaName = materialElement.Name + ".Площадь_поверхности_материала";
                    if (!_paramNames.Contains(strPaintedAreaName))
                    {
                        var areaParam = elementNode.AddNode("Parameter");
                        areaParam.AddAttribute("Name", strPaintedAreaName);
                        areaParam.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(materialPaintedArea, areaUom));
                        areaParam.AddAttribute("Type", SpecTypeId.Area.ConvertSpecTypeIdToTypeString());
                        areaParam.AddAttribute("Unit", areaUom.ConvertUnitTypeToString());
                        _paramNames.Add(strPaintedAreaName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("CreateMaterialQuantityParams", "Failed to get painted material area", ex);
            }
        }

        /// <summary>
        /// Writes the norms of the element's norms element. It returns false and writes nothing
        /// when there are no norms to write and no user parameters; in norms export, ignored norms
        /// are filtered out first. The output is a Norms node with one Norm per norm, including
        /// costs, corrections and resources. User numeric and text parameters follow, then the
        /// element's own estimate number when no export-wide one is set, then layer user properties
        /// on matching Layer nodes.
        /// </summary>
        private bool CreateNormNodes(NormsElement normsElement, XmlNode elementNode, bool skipIgnoredLayers)
        {
            if (elementNode == null || normsElement == null) return false;

            var norms = normsElement.Norms;
            if (skipIgnoredLayers)
            {
                norms = normsElement.Norms.Where(n => !n.IsIgnoredElement).ToList();
            }

            // With no norms but user parameters, the element still gets an empty Norms node.
            if (norms.Count == 0 && !normsElement.HasUserParams) return false;



            // Has a side effect on the norms model: a newly added element only has IsNewlyAdded
            // cleared and is not flagged. Updated is written only for elements that are not newly
            // added and report IsUpdated.
            if (normsElement.IsNewlyAdded)
            {
                // ставим сначала проверку на новизну - потом можно будет проверять обновление элемента
                normsElement.IsNewlyAdded = false;
            }
            else if (normsElement.IsUpdated)
            {
                elementNode.AddAttribute("Updated", 1);
            }

            var nodeNorms = elementNode.AddNode("Norms");
            foreach (var norm in norms)
            {
                var normNode = nodeNorms.AddNode("Norm");

                // Negative layer ids are not written.
                if (norm.LayerId >= 0)
                {
                    normNode.AddAttribute("LayerId", norm.LayerId);
                }
                normNode.AddAttribute("Code", norm.Code);
                normNode.AddAttribute("Name", norm.Name);
                normNode.AddAttribute("Number", norm.Number);
                normNode.AddAttribute("NormType", norm.NormType);
                normNode.AddAttribute("Unit", norm.NormUnit);
                normNode.AddAttribute("Formula", norm.Formula);
                normNode.AddAttribute("FormulaNrm", norm.FormulaNrm);
                normNode.AddAttribute("Volume", norm.Value);
                // Prices are written rounded to two decimals and only when positive; e.g. 7.456
                // becomes 7.46.
                if (norm.Price > 0)
                {
                    normNode.AddAttribute("Price", Math.Round(norm.Price, 2));
                }
                
                if (!string.IsNullOrEmpty(norm.SectionId))
                {
                    normNode.AddAttribute("SectionId", norm.SectionId);
                }

                if (!string.IsNullOrEmpty(norm.SectionNum))
                {
                    normNode.AddAttribute("SectionNum", norm.SectionNum);
                }

                if (!string.IsNullOrEmpty(norm.FormulaVol))
                {
                    normNode.AddAttribute("FormulaVol", norm.FormulaVol);
                }

                if (!string.IsNullOrEmpty(norm.Equipment))
                {
                    normNode.AddAttribute("Equipment", norm.Equipment);
                }

                if (!string.IsNullOrEmpty(norm.BillName))
                {
                    normNode.AddAttribute("BillName", norm.BillName);
                }

                if (!string.IsNullOrEmpty(norm.BillMode))
                {
                    normNode.AddAttribute("BillMode", norm.BillMode);
                }
                
                if (!string.IsNullOrEmpty(norm.NormLink))
                {
                    normNode.AddAttribute("NormLink", norm.NormLink);
                }
                
                if (!string.IsNullOrEmpty(norm.NormFadd))
                {
                    normNode.AddAttribute("NormFadd", norm.NormFadd);
                }
                
                if (!string.IsNullOrEmpty(norm.BillComm))
                {
                    normNode.AddAttribute("BillComm", norm.BillComm);
                }

                if (norm.Costs != null)
                {
                    AddCostsInfoToXmlNode(norm.Costs, normNode);
                }
                
                if (norm.HasCorrection)
                {
                    var correctionsNode = normNode.AddNode("Corrections");
                    foreach (var correction in norm.Corrections)
                    {
                        var correctionNode = correctionsNode.AddNode("Correction");
                        correctionNode.AddAttribute("Code", correction.Code);
                        correctionNode.AddAttribute("Name", correction.Name);
                        correctionNode.AddAttribute("Reason", correction.Reason);
                        // Coefficients equal to 1 after rounding to six decimals are omitted; e.g.
                        // 1.0000001 is skipped while 1.15 is written. ToVolume is written whenever
                        // it is set.
                        if (Math.Round(correction.Salary, 6) != 1)
                        {
                            correctionNode.AddAttribute("Salary", correction.Salary);
                        }
                        if (Math.Round(correction.Machine, 6) != 1)
                        {
                            correctionNode.AddAttribute("Machine", correction.Machine);
                        }

                        if (Math.Round(correction.Machinist, 6) != 1)
                        {
                            correctionNode.AddAttribute("Machinist", correction.Machinist);
                        }
                        
                        if (Math.Round(correction.Material, 6) != 1)
                        {
                            correctionNode.AddAttribute("Material", correction.Material);
                        }
                        
                        if (Math.Round(correction.Labor, 6) != 1)
                        {
                            correctionNode.AddAttribute("Labor", correction.Labor);
                        }
                        
                        if (Math.Round(correction.LaborMachinist, 6) != 1)
                        {
                            correctionNode.AddAttribute("LaborMachinist", correction.LaborMachinist);
                        }

                        if (correction.ToVolume != null)
                        {
                            correctionNode.AddAttribute("ToVolume", correction.ToVolume);
                        }
                    }
                }

                if (norm.HasResources)
                {
                    var resourcesNode = normNode.AddNode("Resources");
                    foreach (var res in norm.Resources)
                    {
                        var resourceNode = resourcesNode.AddNode("Resource");
                        resourceNode.AddAttribute("Code", res.Code);
                        resourceNode.AddAttribute("Basecode", res.BaseCode);
                        resourceNode.AddAttribute("Name", res.Name);
                        resourceNode.AddAttribute("Unit", res.ResourceUnit);
                        resourceNode.AddAttribute("Norm", res.ResourceNorm);
                        resourceNode.AddAttribute("Formula", res.Formula);
                        resourceNode.AddAttribute("Fnorm", res.FNorm);
                        resourceNode.AddAttribute("Type", res.ResourceType);
                        if (res.Price > 0)
                        {
                            resourceNode.AddAttribute("Price", Math.Round(res.Price, 2));
                        }

                        if (res.Costs != null)
                        {
                            AddCostsInfoToXmlNode(res.Costs, resourceNode);
                        }

                        // NoCorrect is written only when non-zero.
                        if (res.NoCorrect != 0)
                        {
                            resourceNode.AddAttribute("NoCorrect", res.NoCorrect);
                        }

                        if (!string.IsNullOrEmpty(res.FormulaRes))
                        {
                            resourceNode.AddAttribute("FormulaRes", res.FormulaRes);
                        }
                        
                        if (!string.IsNullOrEmpty(res.Equipment))
                        {
                            resourceNode.AddAttribute("Equipment", res.Equipment);
                        }
                        
                        if (!string.IsNullOrEmpty(res.BillName))
                        {
                            resourceNode.AddAttribute("BillName", res.BillName);
                        }
                        
                        if (!string.IsNullOrEmpty(res.BillMode))
                        {
                            resourceNode.AddAttribute("BillMode", res.BillMode);
                        }
                        
                        if (!string.IsNullOrEmpty(res.BillComm))
                        {
                            resourceNode.AddAttribute("BillComm", res.BillComm);
                        }
                    }
                }
            }

            // User parameters go into the Parameters node that CreateParametersNode created.
            // Numeric ones carry their unit type and text ones Type Text, and both are marked
            // User=1.
            var paramsNode = elementNode.FindChildNodeByName("Parameters");
            if (normsElement.Params.Count > 0)
            {
                foreach (var param in normsElement.Params)
                {
                    var parNode = paramsNode.AddNode("Parameter");
                    parNode.AddAttribute("Name", param.Name);
                    parNode.AddAttribute("Type", param.NormUnitType.ConvertSpecTypeIdToTypeString());
                    parNode.AddAttribute("Value", param.Value);
                    parNode.AddAttribute("Unit", param.NormUnit);
                    parNode.AddAttribute("User", 1);
                }
            }

            if (normsElement.StringParams.Count > 0)
            {
                foreach (var param in normsElement.StringParams)
                {
                    var parNode = paramsNode.AddNode("Parameter");
                    parNode.AddAttribute("Name", param.Name);
                    parNode.AddAttribute("Type", "Text");
                    parNode.AddAttribute("Value", param.Value);
                    parNode.AddAttribute("Unit", string.Empty);
                    parNode.AddAttribute("User", 1);
                }
            }

            // The element's own estimate number is used only when no export-wide number was
            // chosen, so each element gets at most one Смета № from these two paths.
            if (string.IsNullOrWhiteSpace(_estimateNo) && !string.IsNullOrWhiteSpace(normsElement.EstimateNo))
                CreateEstimateNoParameterNode(normsElement.EstimateNo, elementNode);
            
            if (normsElement.Layers.Count > 0)
            {
                // Layer user properties need the Структура node. Norms layers without parameters,
                // or with no Layer node of that id, are skipped.
                var layersNode = FindLayersNode(paramsNode);

                foreach (var lay in normsElement.Layers)
                {
                    if (lay.Params.Count <= 0) continue;

                    var layerNode = FindLayerNode(layersNode, lay.LayerId);
                    if (layerNode == null) continue;

                    foreach (var param in lay.Params)
                    {
                        var parNode = layerNode.AddNode("Property");
                        parNode.AddAttribute("Name", param.Name);
                        parNode.AddAttribute("Value", param.Value);
                        parNode.AddAttribute("Type", param.NormUnitType.ConvertSpecTypeIdToTypeString());
                        parNode.AddAttribute("Unit", param.NormUnit);
                        parNode.AddAttribute("User", 1);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the estimate number as a user text parameter named Смета № to the element's
        /// Parameters child; a blank number adds nothing.
        /// </summary>
        private static void CreateEstimateNoParameterNode(string estimateNo, XmlNode elementNode)
        {
            if (string.IsNullOrWhiteSpace(estimateNo)) return;

            var paramsNode = elementNode.FindChildNodeByName("Parameters");
            if (!string.IsNullOrWhiteSpace(estimateNo))
            {
                var parNode = paramsNode.AddNode("Parameter");
                parNode.AddAttribute("Name", "Смета №");
                parNode.AddAttribute("Type", "Text");
                parNode.AddAttribute("Value", estimateNo);
                parNode.AddAttribute("Unit", string.Empty);
                parNode.AddAttribute("User", 1);
            }
        }

        /// <summary>
        /// Writes each positive cost component (direct, salary, machine, machinist, material)
        /// rounded to two decimals; zero or negative components are omitted.
        /// </summary>
        private static void AddCostsInfoToXmlNode(CostInfo costs, XmlNode xmlNode)
        {
            if (costs.Direct > 0)
            {
                xmlNode.AddAttribute("CostDirect", Math.Round(costs.Direct, 2));
            }

            if (costs.Salary > 0)
            {
                xmlNode.AddAttribute("CostSalary", Math.Round(costs.Salary, 2));
            }

            if (costs.Machine > 0)
            {
                xmlNode.AddAttribute("CostMachine", Math.Round(costs.Machine, 2));
            }

            if (costs.Machinist > 0)
            {
                xmlNode.AddAttribute("CostMachinist", Math.Round(costs.Machinist, 2));
            }

            if (costs.Material > 0)
            {
                xmlNode.AddAttribute("CostMaterial", Math.Round(costs.Material, 2));
            }
        }

        /// <summary>
        /// Returns the first element child whose Name and Type attributes both equal Структура,
        /// which is the node built in CreateParametersNode for compound layers, or null if there is
        /// none.
        /// </summary>
        private XmlNode FindLayersNode(XmlNode paramsNode)
        {
            if (paramsNode == null) return null;

            foreach (XmlNode node in paramsNode.ChildNodes)
            {
                var typeLayer = node.NodeType == XmlNodeType.Element &&
                                node.TryGetAttributeValue("Name", out string nameLayer) &&
                                node.TryGetAttributeValue("Type", out string typeParamNameLayer) &&
                                String.Compare(nameLayer, typeParamNameLayer) == 0 &&
                                nameLayer == "Структура";
                if (typeLayer) return node;
            }

            return null;
        }

        /// <summary>
        /// Returns the child whose LayerId attribute reads as the given id, or null. Non-element
        /// nodes and nodes without a readable LayerId are skipped.
        /// </summary>
        private XmlNode FindLayerNode(XmlNode layersNode, int id)
        {
            if (layersNode == null) return null;

            foreach (XmlNode node in layersNode)
            {
                if (node.NodeType != XmlNodeType.Element ||
                    !node.TryGetAttributeValue("LayerId", out int layerId) ||
                    layerId != id) continue;
                return node;
            }

            return null;
        }

        #endregion
    }
}
