/*
 * Keeps a norm resource record and saves it to and loads it from Revit extensible storage.
 * CreateExtensibleStorage writes every property into an Entity built on the current schema
 * version. UpdateFromExtensibleStorage finds the entity's version from its schema GUID and reads
 * only the fields that version has. GetOrCreateSchema serves both directions: it takes the schema
 * from NormsSchemaRepository or builds it, adding fields version by version with the same
 * thresholds the reader uses. Costs is stored as a nested entity whose layout belongs to CostInfo.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// One resource line of a norm, with an optional formula, its computed value and its cost data;
    /// properties left unset keep the defaults given here.
    /// </summary>
    public class NormResource : IEntityElement
    {
        /// <summary>
        /// Код ресурса
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Код базового ресурса (совпадает с кодом ресурса, если нет замены)
        /// </summary>
        public string BaseCode { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Единица измерения ресурса
        /// </summary>
        public string ResourceUnit { get; set; }

        /// <summary>
        /// Норма (числовое значение или формула)
        /// </summary>
        public string ResourceNorm { get; set; }

        /// <summary>
        /// Расчетное значение нормы
        /// </summary>
        public double FNorm { get; set; } = default;

        /// <summary>
        /// Стоимость ресурса
        /// </summary>
        public double Price { get; set; } = default;

        /// <summary>
        /// Корректен ли ресурс
        /// </summary>
        public bool IsValidValue => string.IsNullOrWhiteSpace(ErrorInfo);

        /// <summary>
        /// Passes -1 as the version, the same value that GetOrCreateSchema treats as the current
        /// version.
        /// </summary>
        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        /// <summary>
        /// Формула, по которой вычисляется норма
        /// </summary>
        public string Formula { get; set; } = string.Empty;

        /// <summary>
        /// Тип ресурса
        /// </summary>
        public string ResourceType { get; set; } = string.Empty;

        /// <summary>
        /// Стоимость
        /// </summary>
        public CostInfo Costs { get; set; } = new CostInfo();

        /// <summary>
        /// Формула ресурса
        /// </summary>
        public string FormulaRes { get; set; } = string.Empty;

        /// <summary>
        /// Оборудование
        /// </summary>
        public string Equipment { get; set; } = string.Empty;

        /// <summary>
        /// BillName
        /// </summary>
        public string BillName { get; set; } = string.Empty;

        /// <summary>
        /// BillMode
        /// </summary>
        public string BillMode { get; set; } = string.Empty;

        /// <summary>
        /// BillComm
        /// </summary>
        public string BillComm { get; set; } = string.Empty;

        /// <summary>
        /// Номер корректировки. Нумеруются ресурсы, которые надо откорректировать в самом конце
        /// </summary>
        public int NoCorrect { get; set; } = 0;

        /// <summary>
        /// The short-circuit on MustHaveCalculatedValue means Contains is never reached when
        /// Formula is null, empty or blank.
        /// </summary>
        public bool IsSpecResource => MustHaveCalculatedValue && Formula.Contains("¦");

        /// <summary>
        /// A formula of only spaces counts as no formula, so the resource needs no calculated
        /// value.
        /// </summary>
        public bool MustHaveCalculatedValue => !string.IsNullOrWhiteSpace(Formula);

        /// <summary>
        /// Описание ошибки во время вычисления
        /// </summary>
        public string ErrorInfo { get; set; } = string.Empty;

        public NormResource()
        {

        }

        /// <summary>
        /// Throws when UpdateFromExtensibleStorage returns false: a null or invalid entity, a
        /// schema GUID with no known version, or no schema for that version.
        /// </summary>
        public NormResource(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create NormsResource from invalid entity");
            }
        }

        /// <summary>
        /// Always writes in the current schema layout, because GetOrCreateSchema is called without
        /// a version; returns null only when no schema can be obtained.
        /// </summary>
        public Entity? CreateExtensibleStorage()
        {
            Schema? schema = GetOrCreateSchema();
            if (schema is null)
            {
                return null;
            }

            Entity entity = new(schema);

            Field field = schema.GetField("Code");
            entity.Set(field, Code);

            field = schema.GetField("BaseCode");
            entity.Set(field, BaseCode);

            field = schema.GetField("Name");
            entity.Set(field, Name);

            field = schema.GetField("ResourceUnit");
            entity.Set(field, ResourceUnit);

            field = schema.GetField("ResourceNorm");
            entity.Set(field, ResourceNorm);

            field = schema.GetField("Formula");
            entity.Set(field, Formula);

            field = schema.GetField("FNorm");
            // Double fields are declared with SetCustomUnitType in the schema, so they are written
            // and read through the matching SetCustomDouble and GetCustomDouble helpers, not plain
            // Set and Get.
            entity.SetCustomDouble(field, FNorm);

            field = schema.GetField("Price");
            entity.SetCustomDouble(field, Price);

            field = schema.GetField("ResourceType");
            entity.Set(field, ResourceType);

            field = schema.GetField("ErrorInfo");
            entity.Set(field, ErrorInfo);

            // Prepares CostInfo's schema before the nested entity is stored in the Costs field,
            // whose sub-schema GUID points at the CostInfo schema.
            CostInfo.GetOrCreateSchema();

            // When Costs is null the Costs field is simply left unset on the entity.
            if (Costs is not null)
            {
                Field costsField = schema.GetField("Costs");
                entity.Set(costsField, Costs.CreateExtensibleStorage());
            }

            field = schema.GetField("NoCorrect");
            entity.Set(field, NoCorrect);

            field = schema.GetField("FormulaRes");
            entity.Set(field, FormulaRes);

            field = schema.GetField("Equipment");
            entity.Set(field, Equipment);

            field = schema.GetField("BillName");
            entity.Set(field, BillName);

            field = schema.GetField("BillMode");
            entity.Set(field, BillMode);

            field = schema.GetField("BillComm");
            entity.Set(field, BillComm);

            return entity;
        }

        /// <summary>
        /// Every failure return comes before any property is assigned, so a false result leaves the
        /// object unchanged. Fields that the stored version lacks keep their current values. For
        /// example, a version 3 entity fills Code, BaseCode, Name, ResourceUnit, ResourceNorm,
        /// Formula, FNorm, ErrorInfo and Price, while ResourceType, Costs and the later fields stay
        /// as they were.
        /// </summary>
        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity is null || !entity.IsValid())
            {
                return false;
            }

            Guid schemaGuid = entity.SchemaGUID;
            // A negative version means the repository does not match this GUID to any NormResource
            // schema.
            int version = NormsSchemaRepository.GetVersion(GetType(), schemaGuid);
            if (version < 0)
            {
                return false;
            }

            // The schema is taken for the entity's own version, not the current one, so the field
            // names looked up below match the stored layout.
            Schema? schema = GetOrCreateSchema(version);
            if (schema is null)
            {
                return false;
            }

            Field field = schema.GetField("Code");
            Code = entity.Get<string>(field);

            field = schema.GetField("BaseCode");
            BaseCode = entity.Get<string>(field);

            field = schema.GetField("Name");
            Name = entity.Get<string>(field);

            // Version 1 kept the unit and the norm under the names Unit and Value; they are mapped
            // onto the newer properties. A version of 0 takes neither branch and reads only the
            // first three fields.
            if (version == 1)
            {
                field = schema.GetField("Unit");
                ResourceUnit = entity.Get<string>(field);

                field = schema.GetField("Value");
                ResourceNorm = entity.Get<string>(field);
            }
            else if (version > 1)
            {
                field = schema.GetField("ResourceUnit");
                ResourceUnit = entity.Get<string>(field);

                field = schema.GetField("ResourceNorm");
                ResourceNorm = entity.Get<string>(field);

                field = schema.GetField("Formula");
                Formula = entity.Get<string>(field);

                field = schema.GetField("FNorm");
                FNorm = entity.GetCustomDouble(field);

                field = schema.GetField("ErrorInfo");
                ErrorInfo = entity.Get<string>(field);
            }
            // These thresholds must match the ones in GetOrCreateSchema exactly, or a field would
            // be requested from a schema that was built without it.
            if (version > 2)
            {
                field = schema.GetField("Price");
                Price = entity.GetCustomDouble(field);
            }

            if (version > 4)
            {
                field = schema.GetField("ResourceType");
                ResourceType = entity.Get<string>(field);
            }

            if (version > 5)
            {
                var costsField = schema.GetField("Costs");
                // Costs is replaced only when the stored sub-entity is present and valid;
                // otherwise the existing CostInfo is kept.
                Entity? costsInfo = entity.Get<Entity>(costsField);
                if (costsInfo is not null && costsInfo.IsValid())
                {
                    Costs = new CostInfo(costsInfo);
                }
            }

            if (version > 9)
            {
                field = schema.GetField("NoCorrect");
                NoCorrect = entity.Get<int>(field);
            }

            if (version > 10)
            {
                field = schema.GetField("FormulaRes");
                FormulaRes = entity.Get<string>(field);
            }

            if (version > 11)
            {
                field = schema.GetField("Equipment");
                Equipment = entity.Get<string>(field);
            }

            if (version > 14)
            {
                field = schema.GetField("BillName");
                BillName = entity.Get<string>(field);

                field = schema.GetField("BillMode");
                BillMode = entity.Get<string>(field);

                field = schema.GetField("BillComm");
                BillComm = entity.Get<string>(field);
            }

            return true;
        }

        /// <summary>
        /// A negative version resolves to CurrentVersion. The repository is checked first, and a
        /// schema is built only when none is found. Each threshold block adds fields, so a higher
        /// version holds every field of a lower one, except that version 1 uses the names Unit and
        /// Value. For example, version 6 has 11 fields: Code, BaseCode, Name, ResourceUnit,
        /// ResourceNorm, Formula, FNorm, ErrorInfo, Price, ResourceType and Costs.
        /// </summary>
        public static Schema? GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema(typeof(NormResource), version);
            if (schema is null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(
                    NormsSchemaRepository.GetSchemaGuid(typeof(NormResource), version));

                // Anyone can read entities of this schema, but with Vendor access only an add-in
                // carrying the vendor id set on the next line may write them.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName("NormResource");

                schemaBuilder.AddSimpleField("Code", typeof(string)).SetDocumentation("Код материала");
                schemaBuilder.AddSimpleField("BaseCode", typeof(string)).SetDocumentation("Базовый код материала");
                schemaBuilder.AddSimpleField("Name", typeof(string)).SetDocumentation("Название");

                if (version == 1)
                {
                    schemaBuilder.AddSimpleField("Unit", typeof(string)).SetDocumentation("Единица измерения");
                    schemaBuilder.AddSimpleField("Value", typeof(string)).SetDocumentation("Объём материала");
                }
                else if (version > 1)
                {
                    schemaBuilder.AddSimpleField("ResourceUnit", typeof(string)).SetDocumentation("Единица измерения");
                    schemaBuilder.AddSimpleField("ResourceNorm", typeof(string)).SetDocumentation("Объём материала");
                    schemaBuilder.AddSimpleField("Formula", typeof(string)).SetDocumentation("Формула");
                    FieldBuilder fNormField = schemaBuilder.AddSimpleField("FNorm", typeof(double));
                    // A double field in extensible storage needs a unit type, which is set here
                    // through the custom helper.
                    fNormField.SetCustomUnitType();
                    fNormField.SetDocumentation("Рассчитанный объём материала");
                    schemaBuilder.AddSimpleField("ErrorInfo", typeof(string)).SetDocumentation("Информация об ошибке вычисления значения");
                }

                if (version > 2)
                {
                    FieldBuilder priceField = schemaBuilder.AddSimpleField("Price", typeof(double));
                    priceField.SetCustomUnitType();
                    priceField.SetDocumentation("Стоимость");
                }

                if (version > 4)
                {
                    schemaBuilder.AddSimpleField("ResourceType", typeof(string)).SetDocumentation("Тип ресурса");
                }

                if (version > 5)
                {
                    FieldBuilder costsField = schemaBuilder.AddSimpleField("Costs", typeof(Entity));
                    // The nested CostInfo schema is chosen with the same version number as this
                    // schema, so both layouts change version together.
                    costsField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(CostInfo), version));
                    costsField.SetDocumentation("Стоимостная информация");
                }

                if (version > 9)
                {
                    schemaBuilder.AddSimpleField("NoCorrect", typeof(int)).SetDocumentation("Номер корректировки");
                }

                if (version > 10)
                {
                    schemaBuilder.AddSimpleField("FormulaRes", typeof(string)).SetDocumentation("Формула ресурса");
                }

                if (version > 11)
                {
                    schemaBuilder.AddSimpleField("Equipment", typeof(string)).SetDocumentation("Оборудование");
                }

                if (version > 14)
                {
                    // These three fields exist only from version 15 on, matching the reader's
                    // check of version > 14.
                    schemaBuilder.AddSimpleField("BillName", typeof(string)).SetDocumentation("BillName");
                    schemaBuilder.AddSimpleField("BillMode", typeof(string)).SetDocumentation("BillMode");
                    schemaBuilder.AddSimpleField("BillComm", typeof(string)).SetDocumentation("BillComm");
                }

                // Finish creates the schema from the builder, and the new schema is then returned
                // to the caller.
                schema = schemaBuilder.Finish();
            }

            return schema;
        }
    }
}
