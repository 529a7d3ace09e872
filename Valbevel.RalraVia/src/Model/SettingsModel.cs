/*
 * Maps a project's plugin settings to and from a Revit Extensible Storage entity whose schema
 * grows by version. GetOrCreateSchema builds a given version's fields, with new fields added at
 * versions 2 through 7. CreateExtensibleStorage always writes with the current version.
 * UpdateFromExtensibleStorage finds the entity's version from its schema GUID and reads only that
 * version's fields, leaving later ones at their defaults. The export date and the re-export flag
 * are linked: setting the date clears the flag, and the flag can be set only once a date exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
	/// <summary>
	/// Информация об инициализации плагина в проекте Revit.
	/// Используется для сохранения информации о проекте в Extensible Storage.
	/// Хранит текущее состояние настроек проекта.
	/// </summary>
	public class SettingsModel : IEntityElement
	{
		/// <summary>
		/// Used both to write and to parse: with the invariant culture, HH::mm::ss puts two colons
		/// between time parts. ParseExact needs the identical pattern, so changing it stops already
		/// stored dates from parsing.
		/// </summary>
		private const string _dateTimeFormatString = "yyyy-MM-dd/HH::mm::ss";

		/// <summary>
		/// Written only through the NeedReExport setter, and only while a date exists.
		/// </summary>
		private bool _isNeedReExport;

		private DateTime? _lastExportDate;

		/// <summary>
		/// Глобальный идентификатор текущего проекта.
		/// </summary>
		public string DocumentId { get; set; }

		/// <summary>
		/// Идентификатор схемы сущности в Extensible Storage соответствующей последней версии.
		/// </summary>
		public Guid SchemaGuid
		{
			get
			{
				return SettingsSchemaRepository.GetSchemaGuid();
			}
		}

		/// <summary>
		/// Дата последнего экспорта смет.
		/// </summary>
		public DateTime? LastExportDate
		{
			get => _lastExportDate;
			set
			{
				// The date is stored before the reset because NeedReExport ignores writes while
				// the date is null: assigning a date clears the flag, and assigning null leaves
				// the flag as it was.
				_lastExportDate = value;
				// При экспорте сбрасывается признак необходимости перерасчета.
				NeedReExport = false;
			}
		}

		/// <summary>
		/// Необходим ли перерасчет после последнего экспорта.
		/// Если проекты ни разу не экспортировалить, то признак не изменится.
		/// </summary>
		public bool NeedReExport
		{
			get => _isNeedReExport;
			set
			{
				// On a fresh model, setting this to true does nothing and the getter still returns
				// false; once LastExportDate is set, the same assignment takes effect.
				if (LastExportDate != null)
				{
					_isNeedReExport = value;
				}
			}
		}

		/// <summary>
		/// Производился ли экспорт сметы.
		/// </summary>
		public bool IsExported
		{
			get
			{
				return LastExportDate != null;
			}
		}

		/// <summary>
		/// Юридическое название организации.
		/// </summary>
		public string LegalName { get; set; }

		/// <summary>
		/// Нормативная база.
		/// </summary>
		public string NormBase { get; set; } = string.Empty;

		/// <summary>
		/// Дата обновление нормативной базы.
		/// </summary>
		public string BaseDate { get; set; } = string.Empty;

		/// <summary>
		/// Дата обновления цен у НСБ.
		/// </summary>
		public string PriceDate { get; set; } = string.Empty;

		/// <summary>
		/// Структура сметы.
		/// </summary>
		public string Sections { get; set; } = string.Empty;

		/// <summary>
		/// GUID параметра классификатора
		/// </summary>
		public string ClassificatorParameterGuid { get; set; } = string.Empty;

		/// <summary>
		/// Название параметра классификатора
		/// </summary>
		public string ClassificatorParameterName { get; set; } = string.Empty;

		/// <summary>
		/// Id выбранных спецификаций, для экспорта параметров
		/// </summary>
		public IList<string> SchedulesForExportIds { get; set; } = new List<string>();

		public SettingsModel()
		{
		}

		public SettingsModel(Entity entity)
		{
			// The constructor throws when the entity is null, its version from the repository is
			// negative, or no schema can be obtained for that version.
			if (!UpdateFromExtensibleStorage(entity))
			{
				throw new Exception("Attempt to create SettingsModel from invalid entity");
			}
		}

		public Entity CreateExtensibleStorage()
		{
			// Always the current-version schema, so the new entity has every current field even
			// when this model was read from an older one.
			Schema schema = GetOrCreateSchema();
			if (schema == null)
			{
				return null;
			}
			Entity entity = new Entity(schema);
			entity.Set("DocumentId", DocumentId);
			entity.Set("NeedReExport", NeedReExport);
			// The date field is left unset when there is no date; the reader parses only a
			// non-empty value.
			if (LastExportDate.HasValue)
			{
				entity.Set("LastExportDate", LastExportDate.Value.ToString(_dateTimeFormatString, CultureInfo.InvariantCulture));
			}
			entity.Set("NormBase", NormBase);
			entity.Set("BaseDate", BaseDate);
			entity.Set("PriceDate", PriceDate);
			entity.Set("Sections", Sections);
			entity.Set("ClassificatorParameterGuid", ClassificatorParameterGuid);
			entity.Set("ClassificatorParameterName", ClassificatorParameterName);
			// Stored as an array field, matching AddArrayField in the schema.
			entity.Set("SchedulesForExportIds", SchedulesForExportIds);
			// LegalName is skipped when null; the reader maps an empty value back to null.
			if (LegalName != null)
			{
				entity.Set("LegalName", LegalName);
			}
			return entity;
		}

		public bool UpdateFromExtensibleStorage(Entity entity)
		{
			if (entity == null)
			{
				return false;
			}
			// A negative version from the repository rejects the entity.
			var version = SettingsSchemaRepository.GetVersion(entity.SchemaGUID);
			if (version < 0)
			{
				return false;
			}
			// The schema is fetched for the entity's own version, so GetField asks only for fields
			// that version has.
			Schema schema = GetOrCreateSchema(version);
			if (schema == null)
			{
				return false;
			}
			DocumentId = entity.Get<string>(schema.GetField("DocumentId"));
			string lastExportDateText = entity.Get<string>(schema.GetField("LastExportDate"));
			if (!string.IsNullOrEmpty(lastExportDateText))
			{
				// Assigning the date clears NeedReExport and lets the next line's write take
				// effect. With no stored date, LastExportDate keeps its current value, so on a
				// fresh model the stored flag is dropped.
				LastExportDate = DateTime.ParseExact(lastExportDateText, _dateTimeFormatString, CultureInfo.InvariantCulture);
			}
			NeedReExport = entity.Get<bool>(schema.GetField("NeedReExport"));
			// Each gate reads the fields that GetOrCreateSchema adds at the same threshold; a
			// version 4 entity fills NormBase, BaseDate, PriceDate and Sections, while the
			// classificator fields and schedule ids keep their defaults.
			if (version > 1)
			{
				NormBase = entity.Get<string>(schema.GetField("NormBase"));
			}
			if (version > 2)
			{
				BaseDate = entity.Get<string>(schema.GetField("BaseDate"));
				PriceDate = entity.Get<string>(schema.GetField("PriceDate"));
			}
			if (version > 3)
			{
				Sections = entity.Get<string>(schema.GetField("Sections"));
			}
			if (version > 4)
			{
				ClassificatorParameterGuid = entity.Get<string>(schema.GetField("ClassificatorParameterGuid"));
				ClassificatorParameterName = entity.Get<string>(schema.GetField("ClassificatorParameterName"));
			}
			if (version > 5)
			{
				SchedulesForExportIds = entity.Get<IList<string>>(schema.GetField("SchedulesForExportIds"));
			}
			if (version > 6)
			{
				var legalNameField = schema.GetField("LegalName");
				// Read defensively: a failure or an empty value leaves LegalName null.
				if (legalNameField != null && entity.IsValidObject)
				{
					try
					{
						var legalName = entity.Get<string>(legalNameField);
						this.LegalName = string.IsNullOrEmpty(legalName) ? null : legalName;
					}
					catch
					{
						this.LegalName = null;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Создание схемы Extensible Storage.
		/// </summary>
		/// <returns>Схему Extensible Storage.</returns>
		public static Schema GetOrCreateSchema(int version = -1)
		{
			// A negative version, which is the default, selects the current one.
			if (version < 0)
			{
				version = SettingsSchemaRepository.CurrentVersion;
			}
			// A schema already registered for this version is reused; a new one is built only when
			// the lookup returns null.
			Schema extensibleStorageSchema = SettingsSchemaRepository.GetSchema(version);
			if (extensibleStorageSchema == null)
			{
				// Each version has its own GUID and so is a separate schema; anyone may read it,
				// and writing is restricted to the vendor id set below.
				SchemaBuilder schemaBuilder = new SchemaBuilder(SettingsSchemaRepository.GetSchemaGuid(version));
				schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
				schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
				schemaBuilder.SetVendorId("VALBEVEL");
				schemaBuilder.SetSchemaName("Setting");
				schemaBuilder.AddSimpleField("DocumentId", typeof(string)).SetDocumentation("Уникальный идентификатор документа");
				schemaBuilder.AddSimpleField("NeedReExport", typeof(bool)).SetDocumentation("Признак необходимости повторного экспорта в сметную программу");
				schemaBuilder.AddSimpleField("LastExportDate", typeof(string)).SetDocumentation("Дата и время последнего экспорта в сметную программу");
				// Fields build up by version with the same thresholds UpdateFromExtensibleStorage
				// reads by, so the two must change together.
				if (version > 1)
				{
					schemaBuilder.AddSimpleField("NormBase", typeof(string)).SetDocumentation("Нормативно-сметная база");
				}
				if (version > 2)
				{
					schemaBuilder.AddSimpleField("BaseDate", typeof(string)).SetDocumentation("Время обновления НСБ");
					schemaBuilder.AddSimpleField("PriceDate", typeof(string)).SetDocumentation("Время обновления цен в НСБ");
				}
				if (version > 3)
				{
					schemaBuilder.AddSimpleField("Sections", typeof(string)).SetDocumentation("Структура сметы");
				}
				if (version > 4)
				{
					schemaBuilder.AddSimpleField("ClassificatorParameterGuid", typeof(string)).SetDocumentation("GUID параметра классификатора");
					schemaBuilder.AddSimpleField("ClassificatorParameterName", typeof(string)).SetDocumentation("Название параметра классификатора");
				}
				if (version > 5)
				{
					schemaBuilder.AddArrayField("SchedulesForExportIds", typeof(string)).SetDocumentation("Id спецификаций для экспорта параметров");
				}
				if (version > 6)
				{
					schemaBuilder.AddSimpleField("LegalName", typeof(string)).SetDocumentation("Юридическое название организации");
				}
				
				extensibleStorageSchema = schemaBuilder.Finish();
			}
			return extensibleStorageSchema;
		}

		public override int GetHashCode()
		{
			// Hashing and equality both use only DocumentId, so two models for the same project
			// are equal whatever their other settings.
			return DocumentId.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}
			if (obj == null)
			{
				return false;
			}
			// Types must match exactly, so an instance of a subclass never equals a base instance.
			if (GetType() != obj.GetType())
			{
				return false;
			}
			return CheckEquality(this, (SettingsModel)obj);
		}

		protected static bool CheckEquality(SettingsModel first, SettingsModel second)
		{
			return first.DocumentId == second.DocumentId;
		}
	}
}
