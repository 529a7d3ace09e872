/*
 * Caches export settings in static fields and lazily loads each from XML files whose paths
 * XmlSettings supplies. A getter returns the cached value or calls its Load method. The collection
 * loaders store their result in the cache, but the two bool loaders do not, so those getters
 * reread the file until a value is assigned. SaveSettings replaces every cache and writes one
 * settings file. Disabled parameters per category live in a second file, which is read on every
 * access and saved separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.Holders
{
	public static class SettingsHolder
	{
		/// <summary>
		/// Null means not loaded yet; the setter replaces the cache without touching the file.
		/// </summary>
		private static Dictionary<BuiltInCategory, string> _disabledCategories;

		/// <summary>
		/// Категории, которые были отключены
		/// </summary>
		public static Dictionary<BuiltInCategory, string> DisabledCategories
		{
			get => _disabledCategories ?? LoadDisabledCategories();
			set => _disabledCategories = value;
		}

		private static Dictionary<MepSystems, bool> _linkedSystemsSettings;

		/// <summary>
		/// Настройки связи систем инженерных коммуникаций с элементами в них
		/// </summary>
		public static Dictionary<MepSystems, bool> LinkedSystemsSettings
		{
			get => _linkedSystemsSettings ?? LoadLinkedSystemsSettings();
			set => _linkedSystemsSettings = value;
		}

		private static bool? _uploadSchedulesInfo;

		/// <summary>
		/// Будет ли производиться выгрузка параметров из спецификаций
		/// </summary>
		public static bool UploadSchedulesInfo
		{
			// The loader does not store its result, so while this field is null each read opens
			// and parses the settings file again.
			get => _uploadSchedulesInfo ?? LoadSchedulesUploadSettings();
			set => _uploadSchedulesInfo = value;
		}

		private static bool? _uploadLinkedFiles;

		/// <summary>
		/// Будет ли производиться выгрузка связанных файлов
		/// </summary>
		public static bool UploadLinkedFiles
		{
			get => _uploadLinkedFiles ?? LoadLinkedFilesUploadSettings();
			set => _uploadLinkedFiles = value;
		}

		/// <summary>
		/// No cache: every access reads the disabled-parameters file, so a save shows up on the
		/// next read.
		/// </summary>
		public static Dictionary<BuiltInCategory, List<string>> DisabledParametersByCategory => LoadDisabledParametersByCategory();

		private static List<BuiltInCategory> _enabledNonPhysicalCategories;

		/// <summary>
		/// Категории нефизических элементов, которые должны быть включены в экспорт
		/// </summary>
		public static List<BuiltInCategory> EnabledNonPhysicalCategories
		{
			get => _enabledNonPhysicalCategories ?? LoadEnabledNonPhysicalCategories();
			set => _enabledNonPhysicalCategories = value;
		}

		/// <summary>
		/// Проверяет, нужно ли экспортировать хотя бы одну категорию нефизических элементов
		/// </summary>
		public static bool IncludeNonPhysicalElements => EnabledNonPhysicalCategories.Any();

		public static Dictionary<BuiltInCategory, string> LoadDisabledCategories()
		{
			// Starts empty, so a missing file means no disabled categories; the result is cached
			// in both cases.
			var builtInCategories = new Dictionary<BuiltInCategory, string>();
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string fileXmlPath = xmlSettings.GetFileXmlPath();
			if (File.Exists(fileXmlPath))
			{
				// A malformed file lets XmlDocument.Load throw out of this method; only the
				// non-physical loader catches and logs.
				xmlDocument.Load(fileXmlPath);
				builtInCategories = xmlSettings.LoadDisabledCategoriesFromXml(xmlDocument);
			}
			_disabledCategories = builtInCategories;
			return builtInCategories;
		}

		public static Dictionary<MepSystems, bool> LoadLinkedSystemsSettings()
		{
			// Every MepSystems member starts as false; for an enum of three members this is three
			// false entries.
			var dictionary = Enum.GetValues(typeof(MepSystems)).Cast<MepSystems>().ToDictionary(val => val, val => false);
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string fileXmlPath = xmlSettings.GetFileXmlPath();
			if (File.Exists(fileXmlPath))
			{
				xmlDocument.Load(fileXmlPath);
				// When the file exists the defaults are replaced, not merged: the result is
				// exactly what the XML loader returns.
				dictionary = xmlSettings.LoadLinkedSystemsSettingsFromXml(xmlDocument);
			}
			_linkedSystemsSettings = dictionary;
			return dictionary;
		}

		public static bool LoadSchedulesUploadSettings()
		{
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string fileXmlPath = xmlSettings.GetFileXmlPath();
			if (File.Exists(fileXmlPath))
			{
				xmlDocument.Load(fileXmlPath);
				return xmlSettings.LoadSchedulesUploadParameterFromXml(xmlDocument);
			}
			// With no file the option reads as off.
			return false;
		}

		public static bool LoadLinkedFilesUploadSettings()
		{
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string fileXmlPath = xmlSettings.GetFileXmlPath();
			if (File.Exists(fileXmlPath))
			{
				xmlDocument.Load(fileXmlPath);
				return xmlSettings.LoadLinkedFilesUploadParameterFromXml(xmlDocument);
			}
			return false;
		}

		public static void SaveSettings(Dictionary<BuiltInCategory, string> disCat, Dictionary<MepSystems, bool> linkedSys,
			bool uploadSchedulesInfo, bool uploadLinkedFiles, List<BuiltInCategory> enabledNonPhysicalCategories)
		{
			// The caches change before any XML work, so readers see the new values even if the
			// steps below throw or no path is available.
			_disabledCategories = disCat;
			_linkedSystemsSettings = linkedSys;
			_uploadSchedulesInfo = uploadSchedulesInfo;
			_uploadLinkedFiles = uploadLinkedFiles;
			_enabledNonPhysicalCategories = enabledNonPhysicalCategories;
			var xmlSettings = new XmlSettings();
			// This call starts the document; the later save calls add to it, and all of them
			// except the non-physical one receive no setting values as arguments.
			var xmlDocument = xmlSettings.ParseDisabledCategoriesToXml();
			if (xmlDocument == null)
			{
				throw new Exception("Не удалось создать xml-файл");
			}
			xmlSettings.SaveLinkedSystemsSettingsToXml(xmlDocument);
			xmlSettings.SaveLinkedFilesUploadParameterToXml(xmlDocument);
			xmlSettings.SaveSchedulesUploadParameterToXml(xmlDocument);
			// A null list is cached but its section is left out of the file; an empty list is
			// still written.
			if (_enabledNonPhysicalCategories != null)
			{
				xmlSettings.SaveEnabledNonPhysicalCategoriesToXml(xmlDocument, _enabledNonPhysicalCategories);
			}
			string xmlFile = xmlSettings.GetFileXmlPath();
			// With no path the document is built but not saved, while the caches keep the new
			// values.
			if (!string.IsNullOrEmpty(xmlFile))
			{
				xmlDocument.Save(xmlFile);
			}
		}

		public static Dictionary<BuiltInCategory, List<string>> LoadDisabledParametersByCategory()
		{
			// Empty when the file is missing.
			var dictionary = new Dictionary<BuiltInCategory, List<string>>();
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string disabledXmlFilePath = xmlSettings.GetDisabledXmlFilePath();
			if (File.Exists(disabledXmlFilePath))
			{
				xmlDocument.Load(disabledXmlFilePath);
				dictionary = xmlSettings.LoadDisabledParametersFromXml(xmlDocument);
			}
			return dictionary;
		}

		public static void SaveDiabledParametersByCategory(Dictionary<BuiltInCategory, List<ParameterEnableSettings>> disabledParametersByCategory, Categories revitCategories)
		{
			var xmlSettings = new XmlSettings();
			// Any failure while building or saving is logged and swallowed, so the caller gets no
			// sign that the file was not written.
			try
			{
				var xmlDocument = xmlSettings.CreateDisabledParametersXml(disabledParametersByCategory, revitCategories);
				string disabledXmlFilePath = xmlSettings.GetDisabledXmlFilePath();
				xmlDocument.Save(disabledXmlFilePath);
			}
			catch (Exception ex)
			{
				Logger.ErrorException("SaveDiabledParametersByCategory", "Failed to write Disabled.xml", ex);
			}
		}

		/// <summary>
		/// Загружает настройки экспорта нефизических категорий из XML
		/// </summary>
		public static List<BuiltInCategory> LoadEnabledNonPhysicalCategories()
		{
			var nonPhysicalCategories = new List<BuiltInCategory>();
			var xmlDocument = new XmlDocument();
			var xmlSettings = new XmlSettings();
			string fileXmlPath = xmlSettings.GetFileXmlPath();
			
			if (File.Exists(fileXmlPath))
			{
				// Unlike the other loaders, a read or parse failure here is logged and leaves the
				// list empty, so a bad file switches off every non-physical category instead of
				// throwing.
				try
				{
					xmlDocument.Load(fileXmlPath);
					nonPhysicalCategories = xmlSettings.LoadEnabledNonPhysicalCategoriesFromXml(xmlDocument);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("LoadEnabledNonPhysicalCategories", ex);
				}
			}
			
			// The result is cached even after a failure, so the file is not read again until the
			// setter or SaveSettings replaces the cache.
			_enabledNonPhysicalCategories = nonPhysicalCategories;
			return nonPhysicalCategories;
		}
	}
}
