/*
 * Imports estimate norms from an exported XML description into a Revit document and stores them in
 * each element's extensible storage. LoadNormsFromXml first copies the document-level attributes
 * and the sections block onto the Revit document. It then counts the children under Elements: with
 * many it opens a ProgressDialog whose ContentRendered handler runs ProcessNormsLoading through
 * the instance fields, and otherwise it calls ProcessNormsLoading directly. ProcessNormsLoading
 * has GetNormElementsFromXmlDocument turn nodes into NormsElement objects, ordered by
 * SplitNodeElements into plain elements, linked-model nodes and nested family clusters, then
 * writes, keeps or deletes storage per element inside one transaction. The nullable outcome (true,
 * false for empty or cancelled, null for an exception) becomes a Revit Result in ConvertToResult,
 * while the Check methods validate an XML file against the open document on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Keeps per-load state in fields because the progress path hands the work to an event handler
    /// that receives only the sender and event args. Each progress-path load overwrites those
    /// fields, so one instance serves one load at a time.
    /// </summary>
    public class XmlNormsLoader
    {
        #region Constants

        /// <summary>
        /// Name of the root element. SelectSingleNode with this name on the XmlDocument finds the
        /// root, and every public method starts its lookups from it.
        /// </summary>
        private const string nodeDocumentName       = "Document";
        /// <summary>
        /// Container whose children are the per-element nodes. Its child count drives the choice of
        /// progress path, and its children are what SplitNodeElements sorts.
        /// </summary>
        private const string nodeElementsName       = "Elements";
        private const string nodeElementName        = "Element";
        /// <summary>
        /// Optional child of the root. Its inner XML is stored on the Revit document unchanged.
        /// </summary>
        private const string nodeSectionsName       = "Sections";

        /// <summary>
        /// On element nodes this attribute carries the Revit UniqueId passed to GetElement. On the
        /// root node it carries the document identifier compared in CheckIfValidIdXmlDocument.
        /// </summary>
        private const string attElemId              = "Id";
        private const string attLevelId             = "LevelId";
        /// <summary>
        /// Root attribute whose text is matched against the string keys of XmlDocumentStatus in
        /// CheckOutDocumentStatus.
        /// </summary>
        private const string attStatusName          = "Status";

        /// <summary>
        /// Strictly more children than this opens the progress dialog. For example, 100 children
        /// load directly and 101 children show the dialog.
        /// </summary>
        private const int _thresholdStepsCount      = 100;

        #endregion

        #region Private Fields

        /// <summary>
        /// Set only by LoadNormsFromXmlWithProgressDialog, so that OnProgressAppeared can reach the
        /// document without parameters.
        /// </summary>
        private Document _revitDoc;
        private XmlDocument _xmlDoc;
        /// <summary>
        /// Result handed back from the event handler to LoadNormsFromXmlWithProgressDialog. It
        /// stays null when the handler never ran or when loading threw.
        /// </summary>
        private bool? _loadingResult;

        #endregion

        #region Public Methods


        /// <summary>
        /// Entry point of the import. Metadata setters run before the element pass and outside its
        /// transaction, so they stay applied even if the element pass is later cancelled or rolled
        /// back.
        /// </summary>
        public Result LoadNormsFromXml(Document revitDoc, XmlDocument xmlDoc)
        {
            // Returns before touching the document, so nothing is written for missing inputs.
            if (revitDoc == null || xmlDoc == null)
            {
                return Result.Failed;
            }

            // Each metadata attribute below is optional. An absent attribute skips its setter and
            // leaves the stored value as it was.
            var nodeDocument = xmlDoc.SelectSingleNode(nodeDocumentName); 

            // Сохранение метаданных в расширении документа:

            // обозначение сборника норм
            if (nodeDocument.TryGetAttributeValue("NormBase", out string normBase)) 
                revitDoc.SetNormBase(normBase, true);

            // базовый уровень цен
            if (nodeDocument.TryGetAttributeValue("BaseDate", out string baseDate)) 
                revitDoc.SetBaseDate(baseDate, true);

            // текущий уровень цен
            if (nodeDocument.TryGetAttributeValue("PriceDate", out string priceDate)) 
                revitDoc.SetPriceDate(priceDate, true);

            // заказчик
            if (nodeDocument.TryGetAttributeValue("LegalName", out string legalName)) 
                revitDoc.SetLegalName(legalName, true);

            // разделы смет
            var nodeSections = nodeDocument.SelectSingleNode(nodeSectionsName);
            // SetSections is called only when the node exists, and it receives the raw inner XML
            // without parsing it.
            if (nodeSections != null)
            {
                revitDoc.SetSections(nodeSections.InnerXml, true);
            }

            // Counts every child node of Elements, not only element nodes. The number serves only
            // to choose the path and as the dialog's first StepCount, which ProcessNormsLoading
            // later replaces.
            var stepCount = nodeDocument.SelectSingleNode(nodeElementsName).ChildNodes.Count;

            // Сохраняем сметные данные с выводом и без вывода прогресса загрузки:
            return ConvertToResult(stepCount > _thresholdStepsCount 
                ? LoadNormsFromXmlWithProgressDialog(revitDoc, xmlDoc, stepCount) 
                : ProcessNormsLoading(xmlDoc, revitDoc)); 
        }

        
        /// <summary>
        /// Matches the file against the open document by path. It is true only when the root
        /// exists, carries FileName, and that value equals revitDoc.PathName ignoring case.
        /// </summary>
        public bool CheckIfValidXmlDocument(Document revitDoc, XmlDocument xmlDoc)
        {
            var nodeDocument = xmlDoc.SelectSingleNode(nodeDocumentName);

            return nodeDocument != null 
                   && nodeDocument.TryGetAttributeValue("FileName", out string oDocPath)
                   && string.Compare(revitDoc.PathName, oDocPath, true) == 0;
        }

        /// <summary>
        /// Matches the file against the open document by identifier rather than by path. The Id
        /// read from the root is returned even when the comparison fails, so callers can report it.
        /// </summary>
        public bool CheckIfValidIdXmlDocument(Document revitDoc, XmlDocument xmlDoc, out string documentIdFromXml)
        {
            // Gives the out parameter a value on the path where the root node is missing and
            // TryGetAttributeValue is never reached.
            documentIdFromXml = string.Empty;
            if (xmlDoc.SelectSingleNode(nodeDocumentName) is { } nodeDocument &&
                nodeDocument.TryGetAttributeValue(attElemId, out documentIdFromXml))
            {
                // May create and store an identifier on the document if none exists yet. An empty
                // result is logged and treated as a mismatch.
                var curDocId = revitDoc.GetOrCreateDocumentId();

                if (curDocId == string.Empty)
                {
                    Logger.Info(nameof(XmlNormsLoader) + '.' + nameof(CheckIfValidIdXmlDocument),
                        $"Не удалось получить уникальный идентификатор для документа: {revitDoc.PathName}");
                    return false;
                }

                // The comparison ignores case, so identifiers that differ only in letter case
                // count as the same document.
                if (string.Compare(curDocId, documentIdFromXml, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Tells whether the file is marked with the Out status. A null document or a missing root
        /// returns false.
        /// </summary>
        public bool CheckOutDocumentStatus(XmlDocument xDoc)
        {
            if (xDoc == null) return false;

            if (xDoc.SelectSingleNode(nodeDocumentName) is { } documentNode)
            {
                // Builds string-key to enum pairs from XmlDocumentStatus, then the Status text is
                // looked up among the keys.
                var xDocStatus = EnumExtention.GetKeyPairValue<XmlDocumentStatus>();

                var sStatus = documentNode.GetAttributeValue(attStatusName);

                // When no key matches, FirstOrDefault yields a default pair, and the result rests
                // on comparing that pair's enum value with Out.
                if (xDocStatus.FirstOrDefault(p => p.Key == sStatus).Value == XmlDocumentStatus.Out)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Progress path. It stores its arguments in fields, shows the dialog modally, and returns
        /// whatever the ContentRendered handler left in _loadingResult.
        /// </summary>
        private bool? LoadNormsFromXmlWithProgressDialog(
            Document revitDoc,
            XmlDocument xmlDoc,
            int stepCount)
        {
            // Сохраняем параметры для дальнейшего использования:
            _revitDoc = revitDoc;
            // These fields must be set before ShowDialog, because the handler reads them as soon
            // as the dialog has rendered.
            _xmlDoc = xmlDoc;

            // Запускаем диалог прогресса:
            var progressDialog = new ProgressDialog { Title = "Импорт элементов из XML-файла", CurrentProcess = "Начинаем импорт...", StepCount = stepCount };
            // The load runs inside ContentRendered, so the dialog is already visible when
            // UpdateStatus calls start arriving.
            progressDialog.ContentRendered += OnProgressAppeared;
            progressDialog.ShowDialog();
            // Read only after ShowDialog has returned, by which time the handler has finished.
            return _loadingResult;
        }


        /// <summary>
        /// Runs the actual load for the progress path, with the shown dialog as the progress sink.
        /// </summary>
        private void OnProgressAppeared(object sender, EventArgs e)
        {
            // The load needs the dialog instance both for its status updates and for its cancel
            // flag, so any other sender is rejected with an exception.
            if (sender is not ProgressDialog progressDialog)
            {
                throw new Exception("Не удалось создать диалог прогресса!");
            }

            _loadingResult = ProcessNormsLoading(_xmlDoc, _revitDoc, progressDialog);
        }


        /// <summary>
        /// Shared core of both paths; progressDialog is null on the direct path. It returns true
        /// when changes were committed, false when nothing was parsed or the user cancelled (the
        /// transaction is rolled back in both cases), and null after an exception.
        /// </summary>
        private bool? ProcessNormsLoading(
            XmlDocument xmlDoc,
            Document revitDoc,
            ProgressDialog progressDialog = null)
        {
            // Starts optimistic; only an empty parse result, a cancel or an exception lowers it.
            bool? result = true;
            // One counter runs through parsing and saving, passed by ref, so the progress bar
            // keeps rising across both phases.
            var currentStep = 0;

            // Pauses the application's updater for the duration of the writes. The finally block
            // resumes it on every exit, including exceptions.
            ExternalApplication.Instance?.Updater?.Suspend();

            try
            {
                // The true argument asks ProcessXmlNode for only parameters flagged User=1, and it
                // makes SplitNodeElements keep nodes even without a Norms child.
                var normsElements = GetNormElementsFromXmlDocument(xmlDoc, revitDoc, true, progressDialog, ref currentStep);

                //Сохраняем результаты в проект:
                if (normsElements.Count == 0)
                {
                    // Empty input, or a cancel during parsing (which clears the list), ends with
                    // rollback and a Cancelled result. The transaction is still opened and rolled
                    // back, since the loop below has nothing to do.
                    result = false;
                }
                else
                {
                    if (progressDialog != null)
                    {
                        // Resizes the bar so that parsing and saving each take half. For example,
                        // 150 parsed elements leave the counter near 150 and set StepCount to 300,
                        // so saving moves it from about 150 toward 300.
                        progressDialog.StepCount = normsElements.Count * 2;
                    }
                }
                // Every storage change for the whole import sits in this single transaction, so a
                // cancel undoes all elements together rather than only the remaining ones.
                using (var trans = new Transaction(revitDoc, "tStoreNorms"))
                {
                    trans.Start();
                    foreach (var normsElement in normsElements)
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.UpdateStatus("Сохранение элементов...", currentStep++);
                            // A cancel stops the loop, and the check after it turns the result to
                            // false so that the partial writes are rolled back.
                            if (progressDialog.ProcessCancelled)
                            {
                                break;
                            }
                        }
                        // Ids of elements inside linked models look like "linkId#nestedId". Only
                        // the part before '#' is looked up, so their data is stored on the host
                        // link instance.
                        var tmp = normsElement.ParentElementId.Split('#');
                        var element = revitDoc.GetElement(tmp.First());
                        if (element == null)
                        {
                            Logger.Error(
                                $"{nameof(XmlNormsLoader)}.{nameof(LoadNormsFromXml)}",
                                $"В документе отсутствует элемент с Id {normsElement.ParentElementId}!");
                            // An element missing from the document is logged and skipped, and the
                            // remaining elements are still saved.
                            continue;
                        }
                        // Full data (norms or user parameters) goes through the comparison in
                        // SaveNormToElement. Records that carry only an estimate number or colours
                        // take the lighter branch below.
                        if (normsElement.HasNorms || normsElement.HasUserParams)
                        {
                            SaveNormToElement(normsElement, element);
                        }
                        else if (normsElement.HasEstimateNo || normsElement.HasColors)
                        {
                            // Existing storage is rewritten only when something differs. That is
                            // the case when the old record had norms, which this one lacks, or
                            // when the estimate number or colours changed.
                            var normsElementOld = element.GetNormsElement();
                            if (normsElementOld != null)
                            {
                                if (normsElementOld.HasNorms
                                    || normsElementOld.EstimateNo != normsElement.EstimateNo
                                    || normsElementOld.Colors != normsElement.Colors)
                                {
                                    // An ignored record is written with its estimate number and
                                    // colours cleared, so the element keeps a storage entry
                                    // without those values.
                                    if (normsElement.IsIgnored)
                                    {
                                        normsElement.EstimateNo = string.Empty;
                                        normsElement.Colors = 0;
                                    }
                                    var entity = normsElement.CreateExtensibleStorage();
                                    element.SetEntity(entity);
                                }
                            }
                            else
                            {
                                // With no previous storage, the light record is always written.
                                var entity = normsElement.CreateExtensibleStorage();
                                element.SetEntity(entity);
                            }
                        }
                        else
                        {
                            // A record with no norms, parameters, estimate number or colours means
                            // the element's stored norms are deleted.
                            RemoveNormFromElement(element);
                        }
                    }

                    // The cancel flag is checked again here because the loop exits through break
                    // without touching result.
                    if (progressDialog?.ProcessCancelled == true)
                    {
                        result = false;
                    }

                    // Commits only on a clean run. A false result from an empty list or a cancel
                    // rolls everything back.
                    if (result == true)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.RollBack();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from SplitNodeElements on a duplicate link Id, is
                // logged. Its null result maps to Result.Failed.
                Logger.ErrorException($"{nameof(XmlNormsLoader)}.{nameof(ProcessNormsLoading)}", ex);
                result = null;
            }
            finally
            {
                // Informs the dialog of the final outcome on every exit path, including after an
                // exception.
                progressDialog?.Finish(result);
                ExternalApplication.Instance?.Updater?.Resume();
            }

            return result;
        }

        
        /// <summary>
        /// Builds the list of records to save, in a fixed order. That order is plain elements, then
        /// linked-model data (only when SettingsHolder.UploadLinkedFiles is set), then family
        /// clusters with children before parents, then the parent family instances collected from
        /// storage. A cancel at any step returns an empty list.
        /// </summary>
        private List <NormsElement> GetNormElementsFromXmlDocument(
            XmlDocument xDoc, 
            Document revitDoc, 
            bool getOnlyUserParams, 
            ProgressDialog progressDialog,
            ref int counter)
        {
            var normsElements = new List<NormsElement>();

            var elemsNode = xDoc.SelectSingleNode(nodeDocumentName).SelectSingleNode(nodeElementsName);

            // withNormsOnly receives the inverse of getOnlyUserParams, so this import keeps nodes
            // that have no Norms child.
            SplitNodeElements(elemsNode, revitDoc, !getOnlyUserParams, 
                out var xmlNodeElements, out var xmlNodeClusters, 
                out var revitLinksClusters, out var revitLinkNodes, out var additionalElementsToUpdate);

            foreach (XmlNode elemNode in xmlNodeElements)
            {
                var normsElement = ProcessXmlNode(elemNode, revitDoc, getOnlyUserParams);
                if (normsElement != null)
                {
                    normsElements.Add(normsElement);
                    // Progress ticks only for nodes that produced a record, so nodes without an Id
                    // do not advance the bar.
                    if (!UpdateProgress(progressDialog, ref counter))
                    {
                        // Clearing the list on cancel lets the caller treat a cancel the same as
                        // empty input, without a separate flag.
                        normsElements.Clear();
                        return normsElements;
                    }
                }
            }

            // When uploading linked files is switched off, every linked-model node and link
            // instance node sorted out earlier is dropped.
            if (SettingsHolder.UploadLinkedFiles)
            {
                // Обработка нормы Модифицированных RevitLinks
                foreach (var kp in revitLinksClusters)
                {
                    NormsElement rlInstance;
                    // A link that also has its own node in the file keeps that node's data as the
                    // base record. It is removed from revitLinkNodes so the unmodified-link loop
                    // below does not process it a second time.
                    if (revitLinkNodes.ContainsKey(kp.Key))
                    {
                        rlInstance = ProcessXmlNode(revitLinkNodes[kp.Key], revitDoc, getOnlyUserParams);
                        revitLinkNodes.Remove(kp.Key);
                    }
                    else
                    {
                        // With no node of its own, the link gets a blank record that only carries
                        // the proxies.
                        rlInstance = new NormsElement(false);
                    }
                    var proxyElements = new List<NormsElementProxy>();
                    foreach (XmlNode node in kp.Value)
                    {
                        // Each nested node is deserialized whole into the shared Common5d model
                        // rather than parsed field by field as host elements are.
                        var normsElement = XmlUtils.DeserializeFromXml<Common5d.Norms.Element>(node.OuterXml);
                        if (normsElement != null)
                        {
                            // Only nested elements with norms or an estimate number become
                            // proxies. The others are left out of the stored proxy list.
                            if (normsElement.HasNorms || normsElement.HasEstimateNo)
                                proxyElements.Add(new NormsElementProxy(normsElement));

                        }
                    }
                    // Every proxy of one link is attached to that link's record, so one storage
                    // entry on the link instance holds its nested elements' norms.
                    rlInstance.SaveNormsElementProxy(proxyElements);
                    normsElements.Add(rlInstance);
                    if (!UpdateProgress(progressDialog, ref counter))
                    {
                        normsElements.Clear();
                        return normsElements;
                    }
                }

                // Обработка нормы Немодифицированных RevitLinks
                foreach (var kp in revitLinkNodes)
                {
                    // Link instance nodes that have no '#' children in the file are handled like
                    // ordinary elements.
                    var normsElement = ProcessXmlNode(kp.Value, revitDoc, getOnlyUserParams);
                    if (normsElement != null)
                    {
                        normsElements.Add(normsElement);
                        if (!UpdateProgress(progressDialog, ref counter))
                        {
                            normsElements.Clear();
                            return normsElements;
                        }
                    }
                }
            }
            
            // Обработка норм в элементах с комплектами
            foreach (var kp in xmlNodeClusters)
            {
                // Each cluster is already ordered with children before parents, and
                // ProcessNormsLoading saves in that order.
                foreach (var elemNode in kp)
                {
                    var normsElement = ProcessXmlNode(elemNode, revitDoc, getOnlyUserParams);
                    if (normsElement != null)
                    {
                        normsElements.Add(normsElement);
                        if (!UpdateProgress(progressDialog, ref counter))
                        {
                            normsElements.Clear();
                            return normsElements;
                        }
                    }
                }
            }
            // Обработка оставшихся в memory элементов (достоверность отсутствия норм)
            foreach (var el in additionalElementsToUpdate)
            {
                // These parent instances have no node of their own here. Their current stored
                // record is reread and saved again, and they add no progress steps.
                var normsElement = el.GetNormsElement();
                if (normsElement != null)
                {
                    normsElements.Add(normsElement);
                }
            }

            return normsElements;

        }
        /// <summary>
        /// Converts one element node into a NormsElement and returns null when the node has no Id.
        /// Layers, norms and parameters are read by the helpers below, each tagged with the Id for
        /// its log messages.
        /// </summary>
        private NormsElement ProcessXmlNode(XmlNode elemNode, Document revitDoc, bool getOnlyUserParams)
        {
            if (!elemNode.TryGetAttributeValue(attElemId, out string elemUniqueId))
            {
                return null;
            }
            var nodeParams = elemNode.SelectSingleNode("Parameters");
            var nodeNorms = elemNode.SelectSingleNode("Norms");

            // A single pass over Parameters also yields the text parameters and the value of the
            // estimate number parameter, which is kept apart from the list.
            var @params = GetParamsFromParamsNode(nodeParams, elemUniqueId, getOnlyUserParams, out var stringParams, out var estimateNo);
            // The layer structure sits among the Parameters children as a specially named entry,
            // not as a separate node.
            var layersNode = FindLayersNode(nodeParams);

            var normsElement = new NormsElement(false)
            {
                ParentElementId = elemUniqueId,
                Layers = GetNormsElementLayersFromXmlNode(layersNode, elemUniqueId, getOnlyUserParams),
                Norms = GetNormsFromXmlNode(nodeNorms, elemUniqueId),
                Params = @params,
                StringParams = stringParams,
                EstimateNo = estimateNo
            };

            // Colors is optional. Without it, the record keeps whatever default
            // NormsElement(false) gives.
            if (elemNode.TryGetAttributeValue("Colors", out int colors))
            {
                normsElement.Colors = colors;
            }

            // A record built from the file is never marked as newly added, even if the constructor
            // sets that flag.
            if (normsElement.IsNewlyAdded)
            {
                normsElement.IsNewlyAdded = false;
            }
            
            return normsElement;

        }



        /// <summary>
        /// Advances the shared counter by one and reports whether loading may go on. Without a
        /// dialog it does nothing and always allows it.
        /// </summary>
        private bool UpdateProgress(ProgressDialog progressDialog, ref int counter)
        {
            if (progressDialog is null) return true;  // Ничего не делаем

            progressDialog.UpdateStatus("Импорт элементов...", counter++);
            return !progressDialog.ProcessCancelled;
        }

        /// <summary>
        /// Sorts the children of Elements into five groups. These are plain nodes, nested-family
        /// clusters, linked-model nodes grouped by link Id, link instance nodes, and parent family
        /// instances whose stored data must be saved again. Children without an Id attribute are
        /// ignored.
        /// </summary>
        private void SplitNodeElements(XmlNode elementsNode, Document revitDoc, bool withNormsOnly,
            out List<XmlNode> simpleNodes, out List<List<XmlNode>> nodeClusters, 
            out Dictionary<string, List<XmlNode>> revitLinkClusters, out Dictionary<string, XmlNode> revitLinkNodes,
            out List<Element> additionalElementsToUpdate)
        {
            simpleNodes = new List<XmlNode>();
            nodeClusters = new List<List<XmlNode>>();
            additionalElementsToUpdate = new List<Element>();


            // Собираем все элементы в выписке в один список + рассортировываем по словарям

            Dictionary<string, List<XmlNode>> smallClusters = new Dictionary<string, List<XmlNode>>();

            revitLinkNodes = new Dictionary<string, XmlNode>();
            revitLinkClusters = new Dictionary<string, List<XmlNode>>();

            foreach (XmlNode node in elementsNode.ChildNodes)
            {
                if (node.TryGetAttributeValue(attElemId, out string uniqueId))
                {
                    // With the filter on, nodes lacking a Norms child are skipped before any
                    // sorting.
                    if (withNormsOnly && node.SelectSingleNode("Norms") == null)
                    {
                        continue;
                    }
                    // A '#' in the Id marks an element inside a linked model. Such nodes are
                    // grouped under the part before the first '#', and the element itself is not
                    // looked up in this document.
                    if (uniqueId.Contains('#'))
                    {
                        var linkId = uniqueId.Split('#').First();
                        if (revitLinkClusters.ContainsKey(linkId))
                        {
                            revitLinkClusters[linkId].Add(node);
                        }
                        else
                        {
                            revitLinkClusters[linkId] = new() { node };
                        }
                        continue;
                    }
                    var el = revitDoc.GetElement(uniqueId);
                    // Link instance nodes are keyed by their own Id. Dictionary.Add throws on a
                    // repeated Id, and the caller's catch turns that into a failed load.
                    if (el is RevitLinkInstance)
                    {
                        revitLinkNodes.Add(uniqueId, node);
                        continue;
                    }
                    
                    var isFamilyInstance = el is FamilyInstance;

                    // A ParentId attribute places the node in the cluster of that parent, whether
                    // or not the parent itself appears in the file.
                    node.TryGetAttributeValue("ParentId", out string complexId);
                    if (!string.IsNullOrWhiteSpace(complexId))
                    {
                        if (!smallClusters.ContainsKey(complexId))
                        {
                            smallClusters.Add(complexId, new List<XmlNode>());
                        }
                        smallClusters[complexId].Add(node);
                    }
                    else  // простой элемент
                    {
                        // A family instance without ParentId that has subcomponents is a top-level
                        // complex. Such nodes share the empty-string key to tell them apart from
                        // real parent Ids.
                        if (isFamilyInstance && ((FamilyInstance)el).GetSubComponentIds().Count > 0)
                        {
                            if (!smallClusters.ContainsKey(string.Empty))
                            {
                                smallClusters.Add(string.Empty, new List<XmlNode>());
                            }
                            smallClusters[string.Empty].Add(node);
                        }
                        else
                        {
                            simpleNodes.Add(node);
                        }
                    }
                }
            }

            // Without clusters, everything has already landed in the plain or link groups.
            if (smallClusters.Count == 0)
            {
                return; // Других элементов нет, возвращаемся
            }


            // Обрабатываем все элементы в комплектах
            if (smallClusters.ContainsKey(string.Empty))
            {
                // top-level элементы
                var bigComplexes = smallClusters[string.Empty];
                // The empty key is removed first, so the leftover loop below sees only clusters
                // whose parent was not a top-level complex in the file.
                smallClusters.Remove(string.Empty);

                foreach (var elemNode in bigComplexes)
                {
                    // Определяем все вложенные элементы (комплекты и отдельные элементы)
                    List<XmlNode> newComplex = new List<XmlNode>();
                    newComplex.Add(elemNode);
                    // Pulls in every descendant cluster recursively and removes each one from
                    // smallClusters, so no cluster ends up in two groups.
                    newComplex.AddRange(CreateFlatListRecursive(elemNode, ref smallClusters));
                    // Reversing puts the deepest nodes first. For example, with A holding B and C
                    // and B holding D, the flat list [A, B, C, D] becomes [D, C, B, A].
                    newComplex.Reverse(); // сначала обрабатываются дочерние элементы
                    nodeClusters.Add(newComplex);
                }
            }
            
            if (smallClusters.Count == 0)
            {
                return;
            }

            // Each pass removes at least the first key, so the loop ends. Clusters used up by
            // CreateFlatListRecursive in earlier passes are also gone by then.
            while (smallClusters.Count > 0)
            {
                var smallComplexParent = smallClusters.First().Key;

                while (true)
                {
                    // Walks up from the cluster's parent through SuperComponent links. The walk
                    // stops at the first Id that is not a family instance in this document.
                    if (!(revitDoc.GetElement(smallComplexParent) is FamilyInstance parentInst))
                    {
                        break;
                    }
                    // Отмечаем этот экземпляр комплекта к обработке
                    additionalElementsToUpdate.Add(parentInst);

                    if (parentInst.SuperComponent == null)
                    {
                        break;
                    }
                    // Moves one level up. The walk ends at an instance whose SuperComponent is
                    // null.
                    smallComplexParent = parentInst.SuperComponent.UniqueId; // Id следующего родительского экземпляра семейства
                }

                var complexChildren = smallClusters.First().Value;
                // The chosen cluster is removed before flattening, so recursion cannot find it
                // again through its own members.
                smallClusters.Remove(smallClusters.First().Key);

                foreach (var elemNode in complexChildren)
                {
                    // Определяем все вложенные элементы (комплекты и отдельные элементы)
                    List<XmlNode> newComplex = new List<XmlNode>();
                    newComplex.Add(elemNode);
                    newComplex.AddRange(CreateFlatListRecursive(elemNode, ref smallClusters));
                    newComplex.Reverse(); // сначала обрабатываются дочерние элементы
                    nodeClusters.Add(newComplex);
                }
            }
        }
        /// <summary>
        /// Returns, depth first, all nodes of the clusters reachable from topNode, leaving topNode
        /// itself out. Each cluster found is removed from the dictionary, so a cluster is consumed
        /// once even if reachable twice.
        /// </summary>
        private List<XmlNode> CreateFlatListRecursive(XmlNode topNode, ref Dictionary<string, List<XmlNode>> complexNodes)
        {
            List<XmlNode> resultList = new List<XmlNode>() { };

            var uniqueId = topNode.GetAttributeValue(attElemId);
            // A node with no cluster of its own ends the recursion with an empty list.
            if (complexNodes.ContainsKey(uniqueId))
            {
                // Такой комплект есть
                var children = complexNodes[uniqueId];
                resultList.AddRange(children);
                // The key is removed before recursing into the children, so a cycle between Ids
                // stops instead of recursing forever.
                complexNodes.Remove(uniqueId);
                foreach (var node in children)
                {
                    resultList.AddRange(CreateFlatListRecursive(node, ref complexNodes));
                }
            }
            return resultList; // пустой List или List с непустыми комплектами
        }







        /// <summary>
        /// Finds the Parameters child that describes the layer structure. It is the first element
        /// whose Name and Type attributes are equal to each other and to the literal "Структура".
        /// </summary>
        private XmlNode FindLayersNode(XmlNode paramsNode)
        {
            if (paramsNode == null)
            {
                return null;
            }

            foreach (XmlNode tmpNode in paramsNode.ChildNodes)
            {
                // Non-element children such as comments or text are skipped, and so are entries
                // that lack either attribute.
                if (tmpNode.NodeType == XmlNodeType.Element
                    && tmpNode.TryGetAttributeValue("Name", out string name)
                    && tmpNode.TryGetAttributeValue("Type", out string type)
                    && string.Compare(name, type) == 0
                    && name == "Структура")
                {
                    return tmpNode;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds one layer per element child of the structure node, keeping document order. A
        /// missing structure node gives an empty list rather than null.
        /// </summary>
        private IList<NormsElementLayer> GetNormsElementLayersFromXmlNode(XmlNode nodeStructure, string elementUniqueId, bool getOnlyUserParams)
        {
            var layers = new List<NormsElementLayer>();

            if (nodeStructure == null)
            {
                return layers;
            }

            foreach (XmlNode node in nodeStructure.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var layer = new NormsElementLayer();
                
                // Both LayerId (an integer) and MaterialName are required. A layer lacking either
                // is logged and left out, while the remaining layers are still read.
                if (!node.TryGetAttributeValue("LayerId", out int layerId))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsElementLayersFromXmlNode)}",
                        $"Не удалось получить ID слоя для элемента {elementUniqueId}");
                    continue;
                }
                layer.LayerId = layerId;
                
                if (!node.TryGetAttributeValue("MaterialName", out string materialName))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsElementLayersFromXmlNode)}",
                        $"Не удалось получить название для слоя {layerId} элемента {elementUniqueId}");
                    continue;
                }
                layer.MaterialName = materialName;

                // Layer parameters are read with the same user-only filter as the element's
                // parameters. Any text parameters and estimate number found here are discarded.
                layer.Params = GetParamsFromParamsNode(node, elementUniqueId, getOnlyUserParams, out _, out _);

                // Добавляем слой специально в конец для удобства построения иерархии слоёв с родительскими слоями
                layers.Add(layer);
            }

            return layers;
        }

        /// <summary>
        /// Parses each element child of the Norms node into a NormModel. Name is required;
        /// NormType, Unit and Formula are also required unless the model reports itself as an
        /// ignored element. A norm missing a required field is logged and skipped, and the rest are
        /// still read.
        /// </summary>
        private IList<NormModel> GetNormsFromXmlNode(XmlNode nodeNorms, string elementUniqueId)
        {
            var norms = new List<NormModel>();

            if (nodeNorms == null)
            {
                return norms;
            }

            // The index advances before the node-type check, so the number in log messages is the
            // 1-based position among all child nodes, counting non-element nodes too.
            var normIndex = 0u;
            foreach (XmlNode node in nodeNorms.ChildNodes)
            {
                normIndex++;

                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var norm = new NormModel();

                if (!node.TryGetAttributeValue("Name", out string name))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить название сметной нормы {normIndex} для элемента {elementUniqueId}");
                    continue;
                }
                norm.Name = name;

                if (!node.TryGetAttributeValue("Code", out string code))
                {
                    Logger.Debug($"Пустой код сметной нормы {normIndex} для элемента {elementUniqueId}");
                }
                // A missing Code is only logged at debug level and stored as an empty string.
                norm.Code = code ?? string.Empty;

                if (!node.TryGetAttributeValue("Number", out int number))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить номер сметной нормы {normIndex} для элемента {elementUniqueId}");
                    // A missing or non-integer Number is stored as -1 rather than skipping the
                    // norm.
                    number = -1;
                }
                norm.Number = number;

                if (node.TryGetAttributeValue("LayerId", out int layerId))
                {
                    norm.LayerId = layerId;
                }
                else
                {
                    Logger.Debug($"Нет Id слоя сметной нормы {number} для элемента {elementUniqueId}");
                }

                // Ignored norms are kept with just name, code, number and layer. The other fields,
                // resources, corrections and costs stay at their defaults.
                if (norm.IsIgnoredElement)
                {
                    norms.Add(norm);
                    continue;
                }

                // From here on, a norm missing NormType, Unit or Formula is dropped entirely.
                if (!node.TryGetAttributeValue("NormType", out string normType))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить название сборника сметной нормы {number} для элемента {elementUniqueId}");
                    continue;
                }
                norm.NormType = normType;

                if (!node.TryGetAttributeValue("Unit", out string unit))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить единицы измерения сметной нормы \"{number}\" для элемента {elementUniqueId}");
                    continue;
                }
                norm.NormUnit = unit;

                if (!node.TryGetAttributeValue("Formula", out string formula))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить формулу сметной нормы \"{number}\" для элемента {elementUniqueId}");
                    continue;
                }
                norm.Formula = formula;

                if (!node.TryGetAttributeValue("FormulaNrm", out string fNrm))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormsFromXmlNode)}",
                        $"Не удалось получить исходную формулу сметной нормы \"{number}\" для элемента {elementUniqueId}");
                }
                norm.FormulaNrm = fNrm ?? string.Empty;

                if (node.TryGetAttributeValue("Price", out string priceStr) && priceStr.ToDouble(out double price))
                {
                    norm.Price = price;
                }

                if (node.TryGetAttributeValue("SectionId", out string sectionId))
                {
                    norm.SectionId = sectionId;
                }

                if (node.TryGetAttributeValue("SectionNum", out string sectionNum))
                {
                    norm.SectionNum = sectionNum;
                }

                if (node.TryGetAttributeValue("FormulaVol", out string formulaVol))
                {
                    norm.FormulaVol = formulaVol;
                }

                if (node.TryGetAttributeValue("Equipment", out string equipment))
                {
                    norm.Equipment = equipment;
                }

                if (node.TryGetAttributeValue("BillName", out string billName))
                {
                    norm.BillName = billName;
                }

                if (node.TryGetAttributeValue("BillMode", out string billMode))
                {
                    norm.BillMode = billMode;
                }

                if (node.TryGetAttributeValue("NormLink", out string normLink))
                {
                    norm.NormLink = normLink;
                }

                if (node.TryGetAttributeValue("NormFadd", out string normFadd))
                {
                    norm.NormFadd = normFadd;
                }

                if (node.TryGetAttributeValue("BillComm", out string billComm))
                {
                    norm.BillComm = billComm;
                }

                if (node.TryGetAttributeValue("Volume", out string volumeStr) && volumeStr.ToDouble(out double volume))
                {
                    norm.Value = volume;
                }

                // All four sub-readers receive the norm node itself. Resources and formula
                // parameters both read the same Resources child.
                norm.Resources = GetNormResourcesFromNormNode(node);
                norm.FormulaParams = GetFormulaParametersFromNormNode(node);
                norm.Corrections = GetCorrectionsFromNormNode(node);
                norm.Costs = GetCostsFromNode(node);

                norms.Add(norm);
            }

            return norms;
        }

        /// <summary>
        /// Reads each element child of Resources into a NormResource. Name, Unit and Norm are
        /// required (Norm stays text); Code, Basecode, Formula and Type default to empty strings,
        /// and the remaining fields are set only when present.
        /// </summary>
        private List<NormResource> GetNormResourcesFromNormNode(XmlNode nodeNorm)
        {
            var resources = new List<NormResource>();

            var resourcesNode = nodeNorm.SelectSingleNode("Resources");
            if (resourcesNode == null)
            {
                return resources;
            }

            foreach (XmlNode node in resourcesNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var resource = new NormResource();

                // Missing Code and Basecode do not reject the resource; they are stored as empty
                // strings.
                if (!node.TryGetAttributeValue("Code", out string code))
                {
                    code = string.Empty;
                }
                resource.Code = code;

                if (!node.TryGetAttributeValue("Basecode", out string basecode))
                {
                    basecode = string.Empty;
                }
                resource.BaseCode = basecode;

                // Error messages here carry no element Id, since this method receives only the
                // norm node.
                if (!node.TryGetAttributeValue("Name", out string name))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormResourcesFromNormNode)}",
                        $"Не удалось получить название материала для сметной нормы");
                    continue;
                }
                resource.Name = name;

                if (!node.TryGetAttributeValue("Unit", out string unit))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormResourcesFromNormNode)}",
                        $"Не удалось получить единицы измерения для материала сметной нормы");
                    continue;
                }
                resource.ResourceUnit = unit;

                if (!node.TryGetAttributeValue("Norm", out string norm))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetNormResourcesFromNormNode)}",
                        $"Не удалось получить объём материала сметной нормы");
                    continue;
                }
                resource.ResourceNorm = norm;

                if (!node.TryGetAttributeValue("Formula", out string formula))
                {
                    formula = string.Empty;
                }
                resource.Formula = formula;

                if (node.TryGetAttributeValue("Price", out string priceStr) && priceStr.ToDouble(out double price))
                {
                    resource.Price = price;
                }

                if (!node.TryGetAttributeValue("Type", out string type))
                {
                    type = string.Empty;
                }
                resource.ResourceType = type;

                if (node.TryGetAttributeValue("Fnorm", out string fNormStr) && fNormStr.ToDouble(out double fNorm))
                {
                    resource.FNorm = fNorm;
                }

                if (node.TryGetAttributeValue("NoCorrect", out int noCorr))
                {
                    resource.NoCorrect = noCorr;
                }

                if (node.TryGetAttributeValue("FormulaRes", out string formulaRes))
                {
                    resource.FormulaRes = formulaRes;
                }

                if (node.TryGetAttributeValue("Equipment", out string equipment))
                {
                    resource.Equipment = equipment;
                }

                if (node.TryGetAttributeValue("BillName", out string billName))
                {
                    resource.BillName = billName;
                }

                if (node.TryGetAttributeValue("BillMode", out string billMode))
                {
                    resource.BillMode = billMode;
                }

                if (node.TryGetAttributeValue("BillComm", out string billComm))
                {
                    resource.BillComm = billComm;
                }

                resource.Costs = GetCostsFromNode(node);

                resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Reads formula parameters from the same Resources children as
        /// GetNormResourcesFromNormNode. A child yields one only when it has Name and double
        /// MinValue and MaxValue, and each child lacking them logs an error.
        /// </summary>
        private List<NormFormulaParameter> GetFormulaParametersFromNormNode(XmlNode nodeNorm)
        {
            var formulaParameters = new List<NormFormulaParameter>();

            var resourcesNode = nodeNorm.SelectSingleNode("Resources");
            if (resourcesNode == null)
            {
                return formulaParameters;
            }

            foreach (XmlNode node in resourcesNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var formulaParameter = new NormFormulaParameter();

                if (!node.TryGetAttributeValue("Name", out string name))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetFormulaParametersFromNormNode)}",
                        $"Не удалось получить название параметра формулы для сметной нормы");
                    continue;
                }
                formulaParameter.Name = name;

                // A missing or non-numeric MinValue or MaxValue drops that entry, so partial
                // ranges are never stored.
                if (!node.TryGetAttributeValue("MinValue", out double minvalue))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetFormulaParametersFromNormNode)}",
                        $"Не удалось получить минимальное значение параметра формулы сметной нормы");
                    continue;
                }
                formulaParameter.MinValue = minvalue;

                if (!node.TryGetAttributeValue("MaxValue", out double maxvalue))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetFormulaParametersFromNormNode)}",
                        $"Не удалось получить максимальное значение параметра формулы сметной нормы");
                    continue;
                }
                formulaParameter.MaxValue = maxvalue;
                formulaParameters.Add(formulaParameter);
            }
            return formulaParameters;
        }

        /// <summary>
        /// Reads coefficient sets from a Corrections node. Without that node, a single Correction
        /// attribute on the norm gives one NormCorrection built from that number, and without
        /// either the list is empty.
        /// </summary>
        private List<NormCorrection> GetCorrectionsFromNormNode(XmlNode nodeNorm)
        {
            var correctionList = new List<NormCorrection>();

            var correctionNode = nodeNorm.SelectSingleNode("Corrections");
            if (correctionNode == null)
            {
                if (nodeNorm.TryGetAttributeValue("Correction", out string correctStr) &&
                    correctStr.ToDouble(out double correct))
                {
                    correctionList.Add(new NormCorrection(correct));
                }
                return correctionList;
            }

            foreach (XmlNode node in correctionNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var correction = new NormCorrection();

                node.TryGetAttributeValue("Code", out string code);
                correction.Code = code ?? string.Empty;

                node.TryGetAttributeValue("Name", out string name);
                correction.Name = name ?? string.Empty;

                node.TryGetAttributeValue("Reason", out string reason);
                correction.Reason = reason ?? string.Empty;

                // Each coefficient falls back to 1.0 when the attribute is missing or does not
                // parse, so a partly filled correction still has every factor set.
                correction.Salary = node.TryGetAttributeValue("Salary", out string salaryStr) &&
                    salaryStr.ToDouble(out double salary)
                    ? salary
                    : 1.0;

                correction.Machine = node.TryGetAttributeValue("Machine", out string machineStr) &&
                    machineStr.ToDouble(out double machine)
                    ? machine
                    : 1.0;

                correction.Machinist = node.TryGetAttributeValue("Machinist", out string machinistStr) &&
                    machinistStr.ToDouble(out double machinist)
                    ? machinist
                    : 1.0;

                correction.Material = node.TryGetAttributeValue("Material", out string materialStr) &&
                    materialStr.ToDouble(out double material)
                    ? material
                    : 1.0;

                correction.Labor = node.TryGetAttributeValue("Labor", out string laborStr) &&
                    laborStr.ToDouble(out double labor)
                    ? labor
                    : 1.0;

                correction.LaborMachinist = node.TryGetAttributeValue("LaborMachinist", out string laborMachinistStr) &&
                    laborMachinistStr.ToDouble(out double laborMachinist)
                    ? laborMachinist
                    : 1.0;

                if (node.TryGetAttributeValue("ToVolume", out string toVolumeStr) && int.TryParse(toVolumeStr, out int toVolume))
                {
                    correction.ToVolume = toVolume;
                }

                correctionList.Add(correction);
            }

            return correctionList;
        }

        /// <summary>
        /// Builds the cost breakdown for either a norm or a resource node from the Cost*
        /// attributes. Each missing or unparsable value becomes 0.0.
        /// </summary>
        private CostInfo GetCostsFromNode(XmlNode nodeNorm)
        {
            return new CostInfo
            {
                Direct = nodeNorm.TryGetAttributeValue("CostDirect", out string directStr) && directStr.ToDouble(out double direct)
                    ? direct
                    : 0.0,
                Salary = nodeNorm.TryGetAttributeValue("CostSalary", out string salaryStr) && salaryStr.ToDouble(out double salary)
                    ? salary
                    : 0.0,
                Machine = nodeNorm.TryGetAttributeValue("CostMachine", out string machineStr) && machineStr.ToDouble(out double machine)
                    ? machine
                    : 0.0,
                Machinist = nodeNorm.TryGetAttributeValue("CostMachinist", out string machinistStr) && machinistStr.ToDouble(out double machinist)
                    ? machinist
                    : 0.0,
                Material = nodeNorm.TryGetAttributeValue("CostMaterial", out string materialStr) && materialStr.ToDouble(out double material)
                    ? material
                    : 0.0
            };
        }


        /// <summary>
        /// Parses one numeric parameter and returns null, after logging, when Name or a double
        /// Value is missing. The logs name GetParamsFromParamsNode as their source, the method that
        /// calls this one.
        /// </summary>
        private NormsParameter GetNormsParameterFromNode(XmlNode nodeParam, string elementUniqueId)
        {
            var parameter = new NormsParameter();

            if (!nodeParam.TryGetAttributeValue("Name", out string name))
            {
                Logger.Error(
                    $"{nameof(XmlNormsLoader)}.{nameof(GetParamsFromParamsNode)}",
                    $"Не удалось получить название пользовательского параметра для элемента {elementUniqueId}");
                return null;
            }
            parameter.Name = name;

            if (!nodeParam.TryGetAttributeValue("Value", out double value))
            {
                Logger.Error(
                    $"{nameof(XmlNormsLoader)}.{nameof(GetParamsFromParamsNode)}",
                    $"Не удалось значение пользовательского параметра {name} для элемента {elementUniqueId}");
                return null;
            }
            parameter.Value = value;

            // Unit is optional and stored as an empty string when absent.
            nodeParam.TryGetAttributeValue("Unit", out string unit);
            parameter.NormUnit = unit ?? string.Empty;

            return parameter;
        }


        /// <summary>
        /// Text counterpart of GetNormsParameterFromNode: Name and Value are both required, and
        /// Value is kept as raw text.
        /// </summary>
        private NormsStringParameter GetNormsStringParameterFromNode(XmlNode nodeParam, string elementUniqueId)
        {
            var parameter = new NormsStringParameter();

            if (!nodeParam.TryGetAttributeValue("Name", out string name))
            {
                Logger.Error(
                    $"{nameof(XmlNormsLoader)}.{nameof(GetParamsFromParamsNode)}",
                    $"Не удалось получить название пользовательского параметра для элемента {elementUniqueId}");
                return null;
            }
            parameter.Name = name;

            if (!nodeParam.TryGetAttributeValue("Value", out string value))
            {
                Logger.Error(
                    $"{nameof(XmlNormsLoader)}.{nameof(GetParamsFromParamsNode)}",
                    $"Не удалось значение пользовательского параметра {name} для элемента {elementUniqueId}");
                return null;
            }
            parameter.Value = value;

            return parameter;
        }


        /// <summary>
        /// Splits the element children of a parameters node into numeric parameters (the return
        /// value) and text parameters (an out list). The text parameter named "Смета №" is taken
        /// out as estimateNo. A null node gives empty lists and an empty estimate number.
        /// </summary>
        private IList<NormsParameter> GetParamsFromParamsNode(
            XmlNode nodeParams, 
            string elementUniqueId, 
            bool userOnly, 
            out IList<NormsStringParameter> stringParams, 
            out string estimateNo)
        {
            var normsParams = new List<NormsParameter>();
            stringParams = new List<NormsStringParameter>();
            estimateNo = string.Empty;

            if (nodeParams == null)
            {
                return normsParams;
            }

            foreach (XmlNode nodeParam in nodeParams.ChildNodes)
            {
                if (nodeParam.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // With userOnly, only entries with User equal to 1 pass. A missing or non-integer
                // User attribute counts as not a user parameter.
                if (userOnly && (!nodeParam.TryGetAttributeValue("User", out int isUser) || isUser != 1))
                {
                    continue;
                }

                if (!nodeParam.TryGetAttributeValue("Type", out string type))
                {
                    Logger.Error(
                        $"{nameof(XmlNormsLoader)}.{nameof(GetParamsFromParamsNode)}",
                        $"Не удалось получить тип пользовательского параметра для элемента {elementUniqueId}");
                    continue;
                }

                // The type test ignores case, so "text" and "TEXT" also count as text parameters.
                // Every other type is read as numeric and needs a double Value.
                if (type.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    var stringParam = GetNormsStringParameterFromNode(nodeParam, elementUniqueId);
                    if (stringParam != null)
                    {
                        // The name match ignores case under the current culture. With several such
                        // entries, the last one in the file wins.
                        if (string.Equals("Смета №", stringParam.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            estimateNo = stringParam.Value;
                        }
                        else
                        {
                            stringParams.Add(stringParam);
                        }
                    }

                    continue;
                }
                
                var param = GetNormsParameterFromNode(nodeParam, elementUniqueId);
                if (param != null)
                {
                    normsParams.Add(param);
                }
            }

            return normsParams;
        }
        
        /// <summary>
        /// Writes the record only when it differs from what the element stores, or when a flag
        /// forces a rewrite. The flags carry export and update state from the stored record over to
        /// the new one.
        /// </summary>
        private void SaveNormToElement(NormsElement normsElement, Element element)
        {
            // The same schema, obtained with -1, is used by RemoveNormFromElement to delete, so
            // writes and deletes target one entity.
            var schema = NormsElement.GetOrCreateSchema(-1);
            var entity = element.GetEntity(schema);
            bool isChanged = true;
            // An entity that is null or invalid counts as no stored record and takes the else
            // branch.
            if (entity is not null && entity.IsValid())
            {
                var elementNorm = new NormsElement(entity);
                // Equality alone is not final: the checks below can switch isChanged back on even
                // for equal records.
                if (elementNorm.Equals(normsElement))
                {
                    Logger.Debug($"Норма, привязанная к элементу с Id {element.Id} совпадает с нормой, полученной с сервера");
                    isChanged = false;
                }

                // A pending update on either side forces a rewrite, and the incoming record is
                // stored with its update flag cleared.
                if (elementNorm.IsUpdated || normsElement.IsUpdated)
                {
                    normsElement.IsUpdated = false;
                    isChanged = true;
                }

                // An element that was already exported stays marked as exported and is flagged as
                // changed in the new record.
                if (elementNorm.IsExported)
                {
                    normsElement.IsExported = true;
                    normsElement.IsChanged = true;
                    isChanged = true;
                }

                // Changed user parameters in the stored record force the write even when the
                // records compare equal.
                if (elementNorm.HasUserParams)
                {
                    if (elementNorm.Params.Any(p => p.IsChanged))
                    {
                        isChanged = true;
                    }
                }
            }
            else
            {
                // With no stored record, the new one is marked as changed only when the document
                // has been exported before.
                if (element.Document.GetLastExportDate() != null)
                {
                    normsElement.IsChanged = true;
                }
            }

            // Skipping the write leaves the stored entity untouched.
            if (!isChanged)
            {
                return;
            }

            var newEntity = normsElement.CreateExtensibleStorage();
            element.SetEntity(newEntity);
        }

        /// <summary>
        /// Wraps one shared-model element as a proxy. With append, it adds that proxy to the
        /// element's stored proxy list, or to a new list when nothing is stored; otherwise it
        /// returns a one-item list.
        /// </summary>
        private List<NormsElementProxy> GetProxyNorms(Common5d.Norms.Element normsElement, Element element, bool append)
        {
            if (append)
            {
                var proxyNormsElements =
                    element.GetNormsElement()?.GetNormsElementProxy()?.Elements ??
                    new List<NormsElementProxy>();
                proxyNormsElements.Add(new NormsElementProxy(normsElement));
                return proxyNormsElements;
            }
            return new() { new NormsElementProxy(normsElement) };
        }

        /// <summary>
        /// Deletes the element's norms entity and flags the document for a new export when the
        /// deleted record had been exported.
        /// </summary>
        private void RemoveNormFromElement(Element element)
        {
            // The record is read before deletion because its IsExported flag is needed after the
            // entity is gone.
            var normsElement = element.GetNormsElement();
            element.DeleteEntity(NormsElement.GetOrCreateSchema(-1));

            // A null record (nothing stored) skips the flag, as does a record that was never
            // exported.
            if (normsElement is { IsExported: true })
            {
                element.Document.SetNeedReExportFlag(false, true);
            }
        }

        /// <summary>
        /// Maps the nullable load outcome to a Revit Result. null (an exception) becomes Failed,
        /// false (empty input or cancel) becomes Cancelled, and true becomes Succeeded.
        /// </summary>
        private Result ConvertToResult(bool? res)
        {
            if (!res.HasValue)
            {
                return Result.Failed;
            }

            return res.Value == false
                ? Result.Cancelled
                : Result.Succeeded;
        }

        #endregion


        #region Constructor
        #endregion
    }
}
