/*
 * Reads and writes the add-in's settings. The static part keeps a Settings object deserialized
 * from settings_RalraVia.xml, loaded on first use of Settings and reloaded after each save. The
 * instance methods build and read sections of XmlDocuments. A document from CreateXmlDocument
 * holds DisabledCategories under a Settings root, and the save methods add LinkedMepSystems,
 * Schedules and LinkedFiles to it, taking their values from SettingsHolder. Disabled parameters
 * per category live in a separate document rooted at Categories, and NonPhysicalCategories is
 * looked up anywhere in a document. No method here writes an XmlDocument to disk.
 */
using Autodesk.Revit.DB;
using Valbevel.Common.Xml;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.VMProxy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Valbevel.RalraVia
{
    public class XmlSettings
    {
        #region Fields

        /// <summary>
        /// These element and attribute names are shared by the matching load and save methods;
        /// changing one changes the file format that both sides expect.
        /// </summary>
        private const string _fileXmlName = "settings";
        private const string _disabledXmlName = "disabled";
        private const string _nodeSettingsName = "Settings";
        private const string _nodeCommonName = "Common";
        private const string _nodeCategoriesName = "DisabledCategories";
        private const string _nodeCategoryName = "Category";
        private const string _nodeParameterName = "Parameter";
        private const string _nodeMepName = "LinkedMepSystems";
        private const string _nodeMepType = "MEPType";
        private const string _nodeLinkedFilesName = "LinkedFiles";
        private const string _nodeSchedulesName = "Schedules";
        private const string _nodeDisabledRootName = "Categories";
        private const string _attName = "Name";
        private const string _attCategoryId = "Id";
        private const string _attSystemUpload = "Upload";
        /// <summary>
        /// Cache behind the Settings property; null means the file is read again on the next
        /// access.
        /// </summary>
        private static Settings _settings;

        #endregion

        #region Settings

        private const string _settingsFileName = "settings_RalraVia";

        /// <summary>
        /// Загружает настройки из файла .xml
        /// </summary>
        public static Settings LoadPluginSettings()
        {
            // A missing or empty file yields a default Settings, so no file is needed on a first
            // run.
            string filePath = GetSettingsFilePath();

            if (!File.Exists(filePath))
                return new Settings();

            string content = File.ReadAllText(filePath);
            if (string.IsNullOrEmpty(content))
                return new Settings();

            return XmlUtils.DeserializeFromXml<Settings>(content);
        }

        /// <summary>
        /// Сохраняет настройки в файл .xml
        /// </summary>
        public static void SavePluginSettings(Settings settings)
        {
            // The file is written only when serialization gives text and a path is found. Clearing
            // the cache makes the next Settings access read back the file just written.
            string xmlContent = XmlUtils.SerializeToXml(settings);
            if (xmlContent != null)
            {
                string pathXml = GetSettingsFilePath();
                if (!string.IsNullOrEmpty(pathXml))
                {
                    File.WriteAllText(pathXml, xmlContent);
                    _settings = null;
                }
            }
        }

        public static string GetSettingsFilePath()
        {
            return GetFilePath(_settingsFileName + ".xml");
        }

        /// <summary>
        /// Uses the data folder from the registry, and falls back to the folder of the executing
        /// assembly when that folder does not exist. GetFileXmlPath and GetDisabledXmlFilePath use
        /// the registry folder without this fallback.
        /// </summary>
        private static string GetFilePath(string fileXmlName)
        {
            var dataPath = RegistryTools.GetDataPathFromRegistry();
            if (!Directory.Exists(dataPath))
            {
                dataPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            return Path.Combine(dataPath, fileXmlName);
        }

        /// <summary>
        /// Настройки, загруженные из файла
        /// </summary>
        public static Settings Settings => _settings ?? (_settings = LoadPluginSettings());

        #endregion

        #region MEP

        /// <summary>
        /// Fills the DisabledCategories node of a new settings document with one Category per
        /// SettingsHolder.DisabledCategories entry, with Id holding the key's text and Name its
        /// value; LoadDisabledCategoriesFromXml reads this shape back.
        /// </summary>
        public XmlDocument ParseDisabledCategoriesToXml()
        {
            XmlDocument resDictDoc = CreateXmlDocument();
            if (resDictDoc == null)
                return null;

            XmlNode nodeDoc = resDictDoc.SelectSingleNode(_nodeSettingsName)
                                        .SelectSingleNode(_nodeCategoriesName);

            foreach (var item in SettingsHolder.DisabledCategories)
            {
                XmlNode nodeCat = nodeDoc.AddNode(_nodeCategoryName);
                nodeCat.AddAttribute(_attCategoryId, item.Key.ToString());
                nodeCat.AddAttribute(_attName, item.Value);
            }

            return resDictDoc;
        }

        /// <summary>
        /// Creates a document with a windows-1251 declaration, a Settings root and an empty
        /// DisabledCategories child. The save methods for MEP systems, schedules and linked files
        /// need this Settings root.
        /// </summary>
        public XmlDocument CreateXmlDocument()
        {
            XmlDocument docXml = new XmlDocument();

            XmlDeclaration xmlDeclaration = docXml.CreateXmlDeclaration("1.0", "windows-1251", null);
            docXml.AppendChild(xmlDeclaration);

            //корневой узел
            XmlNode nodeRoot = docXml.CreateElement(_nodeSettingsName);
            docXml.AppendChild(nodeRoot);

            nodeRoot.AddNode(_nodeCategoriesName);
            return docXml;
        }

        /// <summary>
        /// A null document gives an empty dictionary; otherwise the Settings/DisabledCategories
        /// path must exist. A Category node is skipped when it lacks Id or Name, or when its Id
        /// does not parse as a BuiltInCategory (case ignored). A repeated Id keeps the last Name.
        /// </summary>
        public Dictionary<BuiltInCategory, string> LoadDisabledCategoriesFromXml(XmlDocument xmlDoc)
        {
            Dictionary<BuiltInCategory, string> dictCat = new Dictionary<BuiltInCategory, string>();
            if (xmlDoc == null)
                return dictCat;

            XmlNode nodeDoc = xmlDoc.SelectSingleNode(_nodeSettingsName)
                                    .SelectSingleNode(_nodeCategoriesName);
            foreach (XmlNode categoryNode in nodeDoc.ChildNodes)
            {
                if (categoryNode.TryGetAttributeValue(_attCategoryId, out string idBic)
                    && categoryNode.TryGetAttributeValue(_attName, out string name)
                    && Enum.TryParse(idBic, true, out BuiltInCategory bic))
                {
                    dictCat[bic] = name;
                }
            }

            return dictCat;
        }

        /// <summary>
        /// Every MepSystems value starts as false, so a null document, a missing section or a
        /// missing entry all read as disabled. A child overrides its entry only when its Name
        /// parses to a MepSystems value and its Upload reads as a bool; unknown names are ignored.
        /// </summary>
        public Dictionary<MepSystems, bool> LoadLinkedSystemsSettingsFromXml(XmlDocument xmlDoc)
        {
            Dictionary<MepSystems, bool> dictResult = Enum.GetValues(typeof(MepSystems))
                    .Cast<MepSystems>().ToDictionary(val => val, v => false);
            if (xmlDoc == null)
                return dictResult;

            XmlNode nodeDoc = xmlDoc
                .SelectSingleNode(_nodeSettingsName)?
                .SelectSingleNode(_nodeMepName);

            if (nodeDoc == null)
            {
                return dictResult;
            }

            foreach (XmlNode propNode in nodeDoc.ChildNodes)
            {
                if (propNode.TryGetAttributeValue(_attName, out string optionName)
                    && Enum.TryParse(optionName, true, out MepSystems mepSystem)
                    && propNode.TryGetAttributeValue(_attSystemUpload, out bool isEnabled))
                {
                    dictResult[mepSystem] = isEnabled;
                }
            }

            return dictResult;
        }

        /// <summary>
        /// Reuses the LinkedMepSystems node, or adds one under the Settings root, which must exist.
        /// RemoveAll clears the old children and attributes, so only the current
        /// SettingsHolder.LinkedSystemsSettings remain, one MEPType node per option.
        /// </summary>
        public void SaveLinkedSystemsSettingsToXml(XmlDocument xmlDoc)
        {
            var nodeDoc = xmlDoc.SelectSingleNode(_nodeSettingsName);

            XmlNode nodeMep = nodeDoc.SelectSingleNode(_nodeMepName);
            if (nodeMep == null)
            {
                nodeMep = nodeDoc.AddNode(_nodeMepName);
            }
            else
            {
                nodeMep.RemoveAll();
            }

            foreach (var option in SettingsHolder.LinkedSystemsSettings)
            {
                XmlNode nodeOption = nodeMep.AddNode(_nodeMepType);
                nodeOption.AddAttribute(_attName, option.Key);
                nodeOption.AddAttribute(_attSystemUpload, option.Value);
            }
        }

        /// <summary>
        /// Returns false when the Settings root, the Schedules node or a bool Upload attribute is
        /// missing.
        /// </summary>
        public bool LoadSchedulesUploadParameterFromXml(XmlDocument xmlDoc)
        {
            var nodeSchedules = xmlDoc
                .SelectSingleNode(_nodeSettingsName)?
                .SelectSingleNode(_nodeSchedulesName);

            if (nodeSchedules != null
                && nodeSchedules.TryGetAttributeValue(_attSystemUpload, out bool result))
            {
                return result;
            }

            return false;
        }

        /// <summary>
        /// Same find-or-add as the MEP section; after RemoveAll the node carries only the Upload
        /// value of SettingsHolder.UploadSchedulesInfo.
        /// </summary>
        public void SaveSchedulesUploadParameterToXml(XmlDocument xmlDoc)
        {
            var nodeDoc = xmlDoc.SelectSingleNode(_nodeSettingsName);

            XmlNode nodeSchedules = nodeDoc.SelectSingleNode(_nodeSchedulesName);
            if (nodeSchedules == null)
            {
                nodeSchedules = nodeDoc.AddNode(_nodeSchedulesName);
            }
            else
            {
                nodeSchedules.RemoveAll();
            }

            nodeSchedules.AddAttribute(_attSystemUpload, SettingsHolder.UploadSchedulesInfo);
        }

        /// <summary>
        /// Accepts any XmlNode whose child is a Settings element, such as a whole document. Returns
        /// false when LinkedFiles or its bool Upload is missing.
        /// </summary>
        public bool LoadLinkedFilesUploadParameterFromXml(XmlNode xmlDoc)
        {
            var nodeFiles = xmlDoc
                .SelectSingleNode(_nodeSettingsName)?
                .SelectSingleNode(_nodeLinkedFilesName);
            
            if (nodeFiles != null
                && nodeFiles.TryGetAttributeValue(_attSystemUpload, out bool result))
            {
                return result;
            }

            return false;
        }

        /// <summary>
        /// Same find-or-add as the schedules section, storing SettingsHolder.UploadLinkedFiles as
        /// Upload.
        /// </summary>
        public void SaveLinkedFilesUploadParameterToXml(XmlDocument xmlDoc)
        {
            XmlNode? nodeDoc = xmlDoc.SelectSingleNode(_nodeSettingsName);

            XmlNode nodeFiles = nodeDoc.SelectSingleNode(_nodeLinkedFilesName);
            if (nodeFiles == null)
            {
                nodeFiles = nodeDoc.AddNode(_nodeLinkedFilesName);
            }
            else
            {
                nodeFiles.RemoveAll();
            }

            nodeFiles.AddAttribute(_attSystemUpload, SettingsHolder.UploadLinkedFiles);
        }

        /// <summary>
        /// Reads the disabled-parameters format: a Categories root whose Category nodes, keyed by
        /// Id, hold Parameter children with a Name. Categories with an unparsable Id are skipped,
        /// and children without a Name are left out of the list. Any exception, such as one from a
        /// document with no Categories root, is logged, and the entries gathered so far are
        /// returned.
        /// </summary>
        public Dictionary<BuiltInCategory, List<string>> LoadDisabledParametersFromXml(XmlDocument xmlDoc)
        {
            Dictionary<BuiltInCategory, List<string>> dictResult = new Dictionary<BuiltInCategory, List<string>>();
            if (xmlDoc == null)
                return dictResult;

            try
            {
                XmlNode? nodeDoc = xmlDoc.SelectSingleNode(_nodeDisabledRootName);
                foreach (XmlNode categoryNode in nodeDoc.ChildNodes)
                {
                    if (categoryNode.TryGetAttributeValue(_attCategoryId, out string idBic)
                        && Enum.TryParse(idBic, true, out BuiltInCategory bic))
                    {
                        List<string> parNames = new List<string>();
                        foreach (XmlNode propNode in categoryNode.ChildNodes)
                        {
                            if (propNode.TryGetAttributeValue(_attName, out string parName))
                            {
                                parNames.Add(parName);
                            }
                        }

                        dictResult[bic] = parNames;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to load disabled parameters\n Error: " + ex.Message);
            }

            return dictResult;
        }

        /// <summary>
        /// Merges the given settings into the contents of disabled.xml and returns the document
        /// unsaved; null input returns null. For a category already in the file, a listed parameter
        /// that is now enabled loses its node, and a disabled one with no node gains one.
        /// Parameters not in the input stay as they are. Example: stored OST_Walls with Mark, plus
        /// input Mark enabled and Comments disabled, leaves OST_Walls with only Comments. A
        /// category not yet in the file is added whole.
        /// </summary>
        public XmlDocument CreateDisabledParametersXml(Dictionary<BuiltInCategory, List<ParameterEnableSettings>> disabledParametersByCategory, Categories revitCategories)
        {
            if (disabledParametersByCategory == null)
                return null;
            XmlDocument result = new XmlDocument();
            string xmlPath = GetDisabledXmlFilePath();

            if (File.Exists(xmlPath))
            {
                result.Load(xmlPath);
                // A loaded file without a Categories root is returned as loaded, unchanged.
                if (result.SelectSingleNode(_nodeDisabledRootName) is XmlNode rootNode)
                {
                    foreach (var cat in disabledParametersByCategory)
                    {
                        var existingCat = rootNode.ChildNodes
                                                  .OfType<XmlNode>()
                                                  .FirstOrDefault(n => n.GetAttributeValue(_attCategoryId) == cat.Key.ToString());
                        if (existingCat != null)
                        {
                            foreach (var par in cat.Value)
                            {
                                var existingPar = existingCat.ChildNodes
                                                             .OfType<XmlNode>()
                                                             .FirstOrDefault(n => n.GetAttributeValue(_attName) == par.Name);
                                if (existingPar != null)
                                {
                                    if (par.IsEnabled)
                                    {
                                        existingCat.RemoveChild(existingPar);
                                    }
                                }
                                else
                                {
                                    if (!par.IsEnabled)
                                    {
                                        AddDisabledParameterNodeToCategoryNode(existingCat, par.Name);
                                    }
                                }
                            }
                        }
                        else
                        {
                            AddCategoryNodeToDisabled(rootNode, cat, revitCategories);
                        }
                    }
                }
            }
            else
            {
                // With no file, a new document is built with the same declaration as
                // CreateXmlDocument and a Categories root. Categories whose list is null or empty
                // are left out.
                XmlDeclaration xmlDeclaration = result.CreateXmlDeclaration("1.0", "windows-1251", null);
                result.AppendChild(xmlDeclaration);
                XmlNode nodeRoot = result.CreateElement(_nodeDisabledRootName);
                result.AppendChild(nodeRoot);
                foreach (var cat in disabledParametersByCategory)
                {
                    if (cat.Value != null)
                    {
                        if (!cat.Value.Any())
                            continue;
                        AddCategoryNodeToDisabled(nodeRoot, cat, revitCategories);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a Category node with an Id and a display name, then one Parameter node per disabled
        /// entry. A null or empty list adds nothing, while a list of only enabled parameters still
        /// adds a category node with no children.
        /// </summary>
        private void AddCategoryNodeToDisabled(
            XmlNode rootNode,
            KeyValuePair<BuiltInCategory, List<ParameterEnableSettings>> cat,
            Categories? revitCategories)
        {
            if (cat.Value == null || !cat.Value.Any())
                return;

            var nodeCat = rootNode.AddNode(_nodeCategoryName);
            nodeCat.AddAttribute(_attCategoryId, cat.Key);

            nodeCat.AddAttribute(_attName, GetCategoryName(cat.Key, revitCategories));
            foreach (var par in cat.Value.Where(p => !p.IsEnabled))
            {
                AddDisabledParameterNodeToCategoryNode(nodeCat, par.Name);
            }
        }

        private static void AddDisabledParameterNodeToCategoryNode(XmlNode nodeCat, string par)
        {
            var parNode = nodeCat.AddNode(_nodeParameterName);
            parNode.AddAttribute(_attName, par);
        }

        /// <summary>
        /// Gives settings.xml in the registry data folder, which is a different file from the one
        /// GetSettingsFilePath names.
        /// </summary>
        public string GetFileXmlPath()
        {
            string xmlFileName = String.Format("{0}.xml", _fileXmlName);
            return Path.Combine(RegistryTools.GetDataPathFromRegistry(), xmlFileName);
        }

        /// <summary>
        /// Gives disabled.xml, the file that CreateDisabledParametersXml loads and merges into.
        /// </summary>
        public string GetDisabledXmlFilePath()
        {
            string xmlFileName = String.Format("{0}.xml", _disabledXmlName);
            return Path.Combine(RegistryTools.GetDataPathFromRegistry(), xmlFileName);
        }

        /// <summary>
        /// Tries three sources in turn. First is the Revit label, which throws
        /// InvalidOperationException for a category that has none. Next is the category's name in
        /// the given collection, where any failure, including a null collection, is ignored. Last
        /// is the enum name itself, such as OST_Walls.
        /// </summary>
        private string GetCategoryName(BuiltInCategory builtInCategory, Categories? revitCategories)
        {
            try
            {
                return LabelUtils.GetLabelFor(builtInCategory);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Не отображается в GUI
            }

            try
            {
                Category revitCategory = revitCategories[builtInCategory];
                if (revitCategory != null)
                {
                    return revitCategory.Name;
                }
            }
            catch
            {
                // Not accessible in Revit GUI
            }

            return builtInCategory.ToString();
        }
        #endregion

        #region NonPhysicalParameters

        /// <summary>
        /// Finds the first NonPhysicalCategories node anywhere in the document and collects the Id
        /// of each Category child that parses as a BuiltInCategory; unlike the other loaders, this
        /// parse is case-sensitive. The set drops repeated Ids. Any exception, such as one from a
        /// null document, is logged and gives what was gathered so far.
        /// </summary>
        public List<BuiltInCategory> LoadEnabledNonPhysicalCategoriesFromXml(XmlDocument xmlDoc)
        {
            var resultSet = new HashSet<BuiltInCategory>();
            try
            {
                XmlNode nonPhysicalCategoriesNode = xmlDoc.SelectSingleNode("//NonPhysicalCategories");
                if (nonPhysicalCategoriesNode != null)
                {
                    XmlNodeList categoryNodes = nonPhysicalCategoriesNode.SelectNodes(_nodeCategoryName);
                    foreach (XmlNode catNode in categoryNodes)
                    {
                        if (catNode.Attributes[_attCategoryId]?.Value != null
                            && Enum.TryParse(catNode.Attributes[_attCategoryId].Value, out BuiltInCategory bic))
                        {
                            resultSet.Add(bic);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException(nameof(LoadEnabledNonPhysicalCategoriesFromXml), ex);
            }
            return resultSet.ToList();
        }

        /// <summary>
        /// Replaces the first NonPhysicalCategories node found anywhere with a new one under the
        /// document element, holding one Category with an Id per entry. An empty list removes the
        /// node and adds none, so a later load yields an empty list. A document with no root
        /// element gets nothing appended, and exceptions are logged instead of thrown.
        /// </summary>
        public void SaveEnabledNonPhysicalCategoriesToXml(XmlDocument xmlDoc, List<BuiltInCategory> categories)
        {
            try
            {
                // Remove existing NonPhysicalCategories node if it exists
                XmlNode existingNode = xmlDoc.SelectSingleNode("//NonPhysicalCategories");
                if (existingNode != null)
                {
                    existingNode.ParentNode?.RemoveChild(existingNode);
                }

                if (categories.Any())
                {
                    // Create new NonPhysicalCategories node
                    XmlNode rootNode = xmlDoc.DocumentElement;
                    XmlNode nonPhysicalCategoriesNode = xmlDoc.CreateElement("NonPhysicalCategories");

                    foreach (var category in categories)
                    {
                        XmlNode categoryNode = xmlDoc.CreateElement(_nodeCategoryName);
                        
                        XmlAttribute idAttribute = xmlDoc.CreateAttribute(_attCategoryId);
                        idAttribute.Value = category.ToString();
                        categoryNode.Attributes.Append(idAttribute);
                        
                        nonPhysicalCategoriesNode.AppendChild(categoryNode);
                    }

                    rootNode?.AppendChild(nonPhysicalCategoriesNode);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException(nameof(SaveEnabledNonPhysicalCategoriesToXml), ex);
            }
        }

        #endregion
    }
}
