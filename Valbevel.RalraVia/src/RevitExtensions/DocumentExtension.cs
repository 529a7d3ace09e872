/*
 * Reads and writes per-document add-in settings held in Revit extensible storage, plus lookups for
 * shared parameters and schedules. Each settings getter finds the settings DataStorage element by
 * its schema, loads a SettingsModel from that element's entity and returns one field. Each setter
 * loads the same model, changes one field and writes the whole model back as a new entity,
 * creating the DataStorage when none exists. Writes go through UpdateSettingsStorage and
 * CreateSettingsStorage, which either open their own Revit transactions or, when useTransaction is
 * false, run inside the caller's open transaction. Settings and norms version numbers live on a
 * separate DataStorage element, which UpgradeSettings reads to rewrite an older-schema settings
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static class DocumentExtension
    {
        #region SharedParameterElement Extensions

        /// <summary>
        /// Returns null at once for Guid.Empty. Otherwise it scans every SharedParameterElement and
        /// returns the first whose GuidValue matches, or null when none does.
        /// </summary>
        public static SharedParameterElement? GetParameterElement(this Autodesk.Revit.DB.Document doc, Guid paramGuid)
        {
            if (paramGuid == Guid.Empty)
            {
                return null;
            }

            return (new FilteredElementCollector(doc)
                ).OfClass(typeof(SharedParameterElement))
                .FirstOrDefault(p => (p as SharedParameterElement).GuidValue == paramGuid) as SharedParameterElement;
        }

        #endregion

        #region ViewSchedule Extensions

        /// <summary>
        /// Возвращает список доступных ведомостей для документа.
        /// </summary>
        /// <param name="doc">Документ для которого идет поиск.</param>
        /// <param name="includeTitleblockRevisionSchedules">Включать ли в список ведомости вставок ревизии.</param>
        /// <returns>Список доступных ведомостей.</returns>
        public static IEnumerable<ViewSchedule> GetAllSchedules(this Document doc, bool includeTitleblockRevisionSchedules = false)
        {
            // View templates are always excluded. Titleblock revision schedules are kept only when
            // includeTitleblockRevisionSchedules is true.
            FilteredElementCollector collector = new(doc);

            // Use LINQ to filter the schedules based on the criteria
            return collector.OfClass(typeof(ViewSchedule))
                            .ToElements()
                            .OfType<ViewSchedule>()
                            .Where(v => v.IsTemplate == false &&
                                        (includeTitleblockRevisionSchedules || v.IsTitleblockRevisionSchedule == false));
        }

        #endregion

        #region Key Schedule Parameters

        #region Settings

        /// <summary>
        /// Returns the stored DocumentId when one is present. If the settings entity loads but
        /// holds no id, a new one is generated from the project and written back. If no settings
        /// DataStorage exists, CreateSettingsStorage creates one and assigns the id. A failed write
        /// gives an empty string, and so does storage whose entity is missing, invalid or fails to
        /// load. Both write paths open their own transactions, so call this outside an open
        /// transaction.
        /// </summary>
        public static string GetOrCreateDocumentId(this Document document)
        {
            var documentId = string.Empty;
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    if (!string.IsNullOrEmpty(settings.DocumentId))
                    {
                        documentId = settings.DocumentId;
                    }
                    else
                    {
                        settings.DocumentId = CreateProjectLevelGUID(document);
                        // The id is returned only if it was persisted, so a caller never receives
                        // an id that the document does not hold.
                        documentId = UpdateSettingsStorage(dataStorage, settings, document) ? settings.DocumentId : string.Empty;
                    }
                }
            }
            else
            {
                documentId = CreateSettingsStorage(settings, document) ? settings.DocumentId : string.Empty;
            }

            return documentId;
        }

        /// <summary>
        /// Stamps LastExportDate with local time. The other settings survive because the model is
        /// loaded from the existing entity before it is rewritten. Nothing is written if the
        /// storage exists but its entity cannot be loaded.
        /// </summary>
        public static void UpdateElementExportDate(this Document document)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.LastExportDate = DateTime.Now;
                    UpdateSettingsStorage(dataStorage, settings, document);
                }
            }
            else
            {
                settings.LastExportDate = DateTime.Now;
                CreateSettingsStorage(settings, document);
            }
        }

        /// <summary>
        /// Reads the model through its entity constructor rather than UpdateFromExtensibleStorage.
        /// Returns null when there is no settings storage or no valid entity.
        /// </summary>
        public static DateTime? GetLastExportDate(this Document document)
        {
            var dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid())
                {
                    var settings = new SettingsModel(entity);
                    return settings.LastExportDate;
                }
            }

            return null;
        }

        /// <summary>
        /// Marks only documents whose settings report IsExported. Unlike the other setters it never
        /// creates storage, so a document without settings is left untouched. useTransaction has no
        /// default, so every caller must state whether a transaction is already open.
        /// </summary>
        public static void SetNeedReExportFlag(this Document document, bool useTransaction, bool flag = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity) && settings.IsExported)
                {
                    settings.NeedReExport = flag;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
        }
        /// <summary>
        /// Returns false when the storage or a loadable entity is missing, so a document without
        /// settings never reports a pending re-export.
        /// </summary>
        public static bool IsNeedReExport(this Document document)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    return settings.NeedReExport;
                }
            }

            return false;
        }

        /// <summary>
        /// The string getters below share GetSettings and return an empty string when no settings
        /// DataStorage exists.
        /// </summary>
        public static string GetNormBase(this Document document)
        {
            var settings = GetSettings(document);
            return settings == null ? string.Empty : settings.NormBase;
        }

        public static string GetLegalName(this Document document)
        {
            var settings = GetSettings(document);
            return settings == null ? string.Empty : settings.LegalName;
        }

        /// <summary>
        /// Setters from here on follow one read-modify-write pattern: load the full model from the
        /// existing entity, change one field, then write the whole model back. If storage exists
        /// but its entity cannot be loaded, nothing is written. If no storage exists, a new one is
        /// created holding a fresh SettingsModel with only this field and a generated DocumentId
        /// set by this code. Pass useTransaction as false only when a transaction is already open.
        /// </summary>
        public static void SetLegalName(this Document document, string legalName, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.LegalName = legalName;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.LegalName = legalName;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        /// <summary>
        /// Same pattern as SetLegalName, applied to NormBase.
        /// </summary>
        public static void SetNormBase(this Document document, string normBase, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.NormBase = normBase;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.NormBase = normBase;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        public static string GetBaseDate(this Document document)
        {
            var settings = GetSettings(document);
            return settings == null ? string.Empty : settings.BaseDate;
        }

        public static void SetBaseDate(this Document document, string baseDate, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.BaseDate = baseDate;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.BaseDate = baseDate;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        public static string GetPriceDate(this Document document)
        {
            var settings = GetSettings(document);
            return settings == null ? string.Empty : settings.PriceDate;
        }

        public static void SetPriceDate(this Document document, string priceDate, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.PriceDate = priceDate;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.PriceDate = priceDate;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        public static string GetSections(this Document document)
        {
            var settings = GetSettings(document);
            return settings == null ? string.Empty : settings.Sections;
        }

        public static void SetSections(this Document document, string sectionsString, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.Sections = sectionsString;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.Sections = sectionsString;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        /// <summary>
        /// When no settings storage exists, the returned object is still non-null, but both
        /// ParameterName and ParameterGuid are null.
        /// </summary>
        public static ClassificatorParams GetClassificatorParams(this Document document)
        {
            var settings = GetSettings(document);
            return new ClassificatorParams()
            {
                ParameterName = settings?.ClassificatorParameterName,
                ParameterGuid = settings?.ClassificatorParameterGuid,
            };
        }

        /// <summary>
        /// classificatorParams is passed by in reference. The guid and the name are always written
        /// together, so the stored pair stays consistent.
        /// </summary>
        public static void SetClassificationParams(this Document document, in ClassificatorParams classificatorParams, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.ClassificatorParameterGuid = classificatorParams.ParameterGuid;
                    settings.ClassificatorParameterName = classificatorParams.ParameterName;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.ClassificatorParameterGuid = classificatorParams.ParameterGuid;
                settings.ClassificatorParameterName = classificatorParams.ParameterName;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        /// <summary>
        /// Получить список UId ведомостей отмеченных для выгрузки в настройках
        /// </summary>
        /// <param name="document">Документ</param>
        /// <returns></returns>
        public static IList<string> GetSchedulesForExportIds(this Document document)
        {
            // Falls back to a new empty list when no settings storage exists and also when the
            // stored list is null, so callers can iterate without a null check.
            return GetSettings(document)?.SchedulesForExportIds ?? new List<string>();
        }

        /// <summary>
        /// Задать список UId ведомостей отмеченных для выгрузки в настройках
        /// </summary>
        /// <param name="document">Документ</param>
        /// <param name="scheduleIds">Коллекция UId ведомостей для выгрузки</param>
        public static void SetSchedulesForExportIds(this Document document, IList<string> scheduleIds, bool useTransaction = true)
        {
            var settings = new SettingsModel();
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                Entity entity = dataStorage.GetEntity(SettingsModel.GetOrCreateSchema());
                if (entity != null && entity.IsValid() && settings.UpdateFromExtensibleStorage(entity))
                {
                    settings.SchedulesForExportIds = scheduleIds;
                    UpdateSettingsStorage(dataStorage, settings, document, useTransaction);
                }
            }
            else
            {
                settings.SchedulesForExportIds = scheduleIds;
                CreateSettingsStorage(settings, document, useTransaction);
            }
        }

        #endregion

        #region DataStorage

        /// <summary>
        /// Settings storage is identified by the schema guid from SettingsSchemaRepository, not by
        /// a fixed element id.
        /// </summary>
        public static DataStorage GetDataStorage(this Document document)
        {
            return document.GetSpecificDataStorage(SettingsSchemaRepository.GetSchemaGuid());
        }

        /// <summary>
        /// Schema.Lookup returns null when the schema is not loaded in the current session, and
        /// then no storage is found. Otherwise the result is the first DataStorage, in collector
        /// order, that carries a valid entity of that schema.
        /// </summary>
        public static DataStorage GetSpecificDataStorage(this Document document, Guid schemaGuid)
        {
            var schema = Schema.Lookup(schemaGuid);
            if (schema == null)
            {
                return null;
            }

            // filter элементов по классу DataStorage
            var docElements = new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .OfType<DataStorage>().ToList();

            foreach (var element in docElements)
            {
                var entity = element.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Works like the Guid overload but resolves the schema from a settings version number,
        /// which lets UpgradeSettings find storage written under an older version.
        /// </summary>
        public static DataStorage GetSpecificDataStorage(this Document document, int settingsVersion)
        {
            // filter элементов по классу DataStorage
            var docElements = new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .OfType<DataStorage>().ToList();

            foreach (var element in docElements)
            {
                var schema = SettingsModel.GetOrCreateSchema(settingsVersion);
                if (schema == null)
                {
                    return null;
                }

                var entity = element.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Метод который пытается обновить версию настроек в документе.
        /// </summary>
        /// <param name="document">Документ в котором обновляются настройки</param>
        public static void UpgradeSettings(this Document document)
        {
            // Example: with add-in version 3 and document version 2, both checks pass, the version
            // 2 entity is read into a model, and that model's new entity replaces it. Document
            // version 3, or -1 when no version record exists, returns at once; document version 4
            // throws.
            var addInVersion = SettingsSchemaRepository.CurrentVersion;
            var docVersion = document.GetSettingsVersion();
            // либо документ новый и его настройки соответствуют текущей версии
            // либо с документом что-то не так
            if (docVersion < 0 || addInVersion == docVersion)
            {
                return;
            }

            if (addInVersion < docVersion)
            {
                throw new Exception("Версия настроек в документе более новая!");
            }

            // If no storage exists for the document's version there is nothing to migrate, so the
            // method returns quietly.
            DataStorage dataStorage = document.GetSpecificDataStorage(docVersion);
            if (dataStorage == null)
            {
                return;
            }

            var schema = SettingsModel.GetOrCreateSchema(docVersion);
            var model = new SettingsModel(dataStorage.GetEntity(schema));
            var entity = model.CreateExtensibleStorage();
            if (entity == null)
            {
                throw new Exception("Не удалось создать настройки с новой схемой!");
            }

            using Transaction tx = new (document);
            tx.Start("Upgrade Settings Schema");
            // The old-schema entity is removed before the new entity is set on the same element.
            dataStorage.DeleteEntity(schema);
            dataStorage.SetEntity(entity);
            tx.Commit();
        }

        /// <summary>
        /// Returns -1 when there is no version storage or no settings-version entity.
        /// UpgradeSettings treats any negative value as nothing to upgrade.
        /// </summary>
        public static int GetSettingsVersion(this Autodesk.Revit.DB.Document document)
        {
            var entity = GetVersionEntity(document, true);
            if (entity == null)
            {
                return -1;
            }

            return new NormsVersionInfo(entity).Version;
        }

        /// <summary>
        /// Loads the existing version record when there is one, otherwise starts a new record for
        /// the settings version schema (flag true). It then writes the record through
        /// SetVersionEntity, which opens its own transactions.
        /// </summary>
        public static void SetSettingsVersion(this Autodesk.Revit.DB.Document document, int version)
        {
            var entity = GetVersionEntity(document, true);
            var model = entity == null ? new NormsVersionInfo(true) : new NormsVersionInfo(entity);
            model.Version = version;

            var newEntity = model.CreateExtensibleStorage();
            SetVersionEntity(document, newEntity);
        }

        /// <summary>
        /// Same as GetSettingsVersion but reads the norms version schema (flag false); -1 means no
        /// record.
        /// </summary>
        public static int GetNormsVersion(this Autodesk.Revit.DB.Document document)
        {
            var entity = GetVersionEntity(document, false);
            if (entity == null)
            {
                return -1;
            }

            return new NormsVersionInfo(entity).Version;
        }

        /// <summary>
        /// Mirror of SetSettingsVersion for the norms record. When a version storage element
        /// already exists, the norms record is written to that same element.
        /// </summary>
        public static void SetNormsVersion(this Autodesk.Revit.DB.Document document, int version)
        {
            var entity = GetVersionEntity(document, false);
            var model = entity == null ? new NormsVersionInfo(false) : new NormsVersionInfo(entity);
            model.Version = version;

            var newEntity = model.CreateExtensibleStorage();
            SetVersionEntity(document, newEntity);
        }
        #endregion

        /// <summary>
        /// Returns null only when no settings DataStorage exists. Otherwise it returns a model
        /// built from that element's entity under the current settings schema.
        /// </summary>
        private static SettingsModel GetSettings(Autodesk.Revit.DB.Document document)
        {
            DataStorage dataStorage = document.GetDataStorage();
            if (dataStorage != null)
            {
                return new SettingsModel(dataStorage.GetEntity(SettingsModel.GetOrCreateSchema()));
            }

            return null;
        }

        /// <summary>
        /// Assigns a generated DocumentId first when the model has none, so every settings storage
        /// created here carries an id. Returns false when the DataStorage cannot be created or the
        /// entity cannot be written.
        /// </summary>
        private static bool CreateSettingsStorage(SettingsModel settingsModel, Autodesk.Revit.DB.Document document, bool useTransaction = true)
        {
            if (string.IsNullOrEmpty(settingsModel.DocumentId))
            {
                settingsModel.DocumentId = CreateProjectLevelGUID(document);
            }

            DataStorage dataStorage = null;
            // With useTransaction false, DataStorage.Create runs inside the caller's open
            // transaction. With true, one committed transaction creates the element and a second
            // one sets the entity.
            if (useTransaction)
            {
                dataStorage = CreateDataStorageWithTransaction(document);
            }
            else
            {
                dataStorage = DataStorage.Create(document);
            }

            if (dataStorage == null)
            {
                return false;
            }

            return UpdateSettingsStorage(dataStorage, settingsModel, document, useTransaction);
        }

        /// <summary>
        /// Builds a fresh entity from the whole model and returns false if the model yields no
        /// valid entity. Without a transaction, true is returned directly and any exception from
        /// SetEntity reaches the caller.
        /// </summary>
        private static bool UpdateSettingsStorage(DataStorage dataStorage, SettingsModel settingsModel, Autodesk.Revit.DB.Document document, bool useTransaction = true)
        {
            Entity entity = settingsModel.CreateExtensibleStorage();
            if (entity != null && entity.IsValid())
            {
                if (useTransaction)
                {
                    return SetEntityWithTransaction(dataStorage, entity, document);
                }
                else
                {
                    SetEntityWithoutTransaction(dataStorage, entity);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Версия метода в котором создание DataStorage оборачивается в транзанкцию.
        /// Используйте если у вас нет открытой транзакции.
        /// </summary>
        /// <param name="document">Колекция элементов</param>
        /// <returns>Вновь созданный DataStorage</returns>
        private static DataStorage CreateDataStorageWithTransaction(Autodesk.Revit.DB.Document document)
        {
            // Exceptions are logged by message and not rethrown. The caller treats a null result
            // as failure.
            DataStorage dataStorage = null;
            try
            {
                using Transaction tx = new(document, "tCreateSettings");
                tx.Start();
                    dataStorage = DataStorage.Create(document);
                tx.Commit();
            }
            catch (Exception e)
            {
                Logger.Error("DocumentExtension.CreateDataStorageWithTransaction", e.Message);
            }

            return dataStorage;
        }

        /// <summary>
        /// Revit only allows this change inside an open transaction, which the caller must already
        /// hold. Exceptions are not caught here.
        /// </summary>
        private static void SetEntityWithoutTransaction(DataStorage dataStorage, Entity entity)
        {
            dataStorage.SetEntity(entity);
        }

        /// <summary>
        /// Метод для установки значения Entity элементу во время интерфейса
        /// </summary>
        /// <param name="dataStorage"></param>
        /// <param name="entity"></param>
        /// <param name="doc">Документ</param>
        /// <returns>Получилось ли установить</returns>
        private static bool SetEntityWithTransaction(DataStorage dataStorage, Entity entity, Autodesk.Revit.DB.Document doc)
        {
            // Returns false and logs the error instead of throwing when starting the transaction,
            // setting the entity or committing fails.
            var result = true;
            try
            {
                using Transaction tx = new (doc, "tUpdateSettings");
                tx.Start();
                dataStorage.SetEntity(entity);
                tx.Commit();
            }
            catch (Exception e)
            {
                result = false;
                Logger.Error("DocumentExtension.SetEntityWithTransaction", e.Message);
            }

            return result;
        }

        #region SettingsVersion

        /// <summary>
        /// Returns the first DataStorage that holds a valid entity of either version schema.
        /// Returns null when none does or when the settings version schema is unavailable.
        /// </summary>
        private static DataStorage GetVersionStorage(this Autodesk.Revit.DB.Document document)
        {
            // filter элементов по классу DataStorage
            var docElements = new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .OfType<DataStorage>().ToList();

            foreach (var element in docElements)
            {
                // The storage is located through either version schema, whichever was set
                // first. GetVersionEntity then reads either schema from that element, so norms
                // and settings versions share one element.
                var schema = NormsVersionInfo.GetOrCreateSchema(true);
                if (schema == null)
                {
                    return null;
                }

                var entity = element.GetEntity(schema);
                var normsEntity = element.GetEntity(NormsVersionInfo.GetOrCreateSchema(false));
                if ((entity != null && entity.IsValid()) || (normsEntity != null && normsEntity.IsValid()))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// settingsVersion true selects the settings version schema and false the norms version
        /// schema. Returns null when the shared storage is missing or lacks an entity of that
        /// schema.
        /// </summary>
        private static Entity? GetVersionEntity(Autodesk.Revit.DB.Document document, bool settingsVersion)
        {
            var storage = GetVersionStorage(document);
            if (storage == null)
            {
                return null;
            }

            var possibleEntity = storage.GetEntity(NormsVersionInfo.GetOrCreateSchema(settingsVersion));
            if (possibleEntity != null && possibleEntity.IsValid())
            {
                return possibleEntity;
            }

            return null;
        }

        /// <summary>
        /// Uses two separate transactions, one to create the storage if needed and one to set the
        /// entity, so it cannot run inside a caller's open transaction. SetEntity replaces any
        /// existing entity of the same schema on that element.
        /// </summary>
        private static void SetVersionEntity(Autodesk.Revit.DB.Document document, Entity versionEntity)
        {
            var storage = GetVersionStorage(document);
            if (storage == null)
            {
                using Transaction tx = new (document, "tCreateSettingsVersion");
                tx.Start();
                storage = DataStorage.Create(document);
                tx.Commit();
            }

            if (storage == null)
            {
                return;
            }

            using Transaction tx2 = new (document, "tSetVersionEntity");
            tx2.Start();
            storage.SetEntity(versionEntity);
            tx2.Commit();
        }

        #endregion

        /// <summary>
        /// Derives the id from the export GUID that ExportUtils reports for the element with id
        /// -16, rather than from a new random Guid, and returns it in IFC compressed form.
        /// </summary>
        private static string CreateProjectLevelGUID(Autodesk.Revit.DB.Document document)
        {
            // Create Export Project GUID
            var projectInfoId = new ElementId(-16L);
            var prjGuid = ExportUtils.GetExportId(document, projectInfoId);
            return ConvertToIFCGuid(prjGuid);
        }

        /// <summary>
        /// This is the 64-character alphabet of IFC compressed GUIDs. Each character stores 6 bits,
        /// so a digit value from 0 to 63 selects one character.
        /// </summary>
        private static string s_ConversionTable_2X = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        private static string ConvertToIFCGuid(Guid guid)
        {
            // Guid.ToByteArray stores the first three Guid fields little-endian. The indices below
            // reverse those bytes so the groups follow the Guid's written hex order.
            byte[] bytes = guid.ToByteArray();
            var num = new ulong[6];

            // The 128 bits are split into 8 bits in num[0] and 24 bits in each of num[1] to
            // num[5], since 8 + 5×24 = 128.
            num[0] = bytes[3];
            num[1] = ((ulong)bytes[2] * 65536) + ((ulong)bytes[1] * 256) + bytes[0];
            num[2] = ((ulong)bytes[5] * 65536) + ((ulong)bytes[4] * 256) + bytes[7];
            num[3] = ((ulong)bytes[6] * 65536) + ((ulong)bytes[8] * 256) + bytes[9];
            num[4] = ((ulong)bytes[10] * 65536) + ((ulong)bytes[11] * 256) + bytes[12];
            num[5] = ((ulong)bytes[13] * 65536) + ((ulong)bytes[14] * 256) + bytes[15];

            var chArray = new char[22];
            var index = 0;
            for (var i = 0; i < 6; i++)
            {
                // num[0] needs 2 base-64 digits because 64² = 4096 > 255. Each 24-bit group needs
                // exactly 4, because 64⁴ = 2²⁴. That gives 2 + 5×4 = 22 characters.
                var len = i == 0 ? 2 : 4;
                for (var j = 0; j < len; j++)
                {
                    // Digits are written right to left within each group so the most significant
                    // digit comes first. For example, num[0] = 65 gives 65 % 64 = 1, then 65 / 64
                    // = 1, producing "11".
                    chArray[index + len - j - 1] = s_ConversionTable_2X[(int)(num[i] % 64)];
                    num[i] /= 64;
                }
                index += len;
            }

            return new string(chArray);
        }

        #endregion
    }
}
