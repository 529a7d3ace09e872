/*
 * Models one estimate norm with its costs, resources, formula parameters and corrections, and
 * stores it in Revit extensible storage. The schema grew over versions: _stringFields records the
 * version from which each text field exists, and Corrections, Price and Costs appear after
 * versions 1, 2 and 5. GetOrCreateSchema and UpdateFromExtensibleStorage use the same version
 * gates. CreateExtensibleStorage writes the nested lists and costs as sub-entities with their own
 * schemas, and reading rebuilds them through the constructors that take an Entity. Equals compares
 * the stored values, the resource values and the formatted corrections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// One estimate norm of an element or of one of its layers, as kept in the element's
    /// extensible storage. Reading accepts every stored schema version, writing uses the current
    /// one.
    /// </summary>
    public class NormModel : IEntityElement
    {
        /// <summary>
        /// Number of the marker norm that excludes an element or a layer from the estimate.
        /// </summary>
        private const int _ignoredNormNumber = 0;

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Порядковый номер нормы
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Слой, к которому относится норма; отрицательный - норма всего элемента
        /// </summary>
        public int LayerId { get; set; } = -1;

        /// <summary>
        /// Часть (сборник) нормы
        /// </summary>
        public string NormType { get; set; } = string.Empty;

        public string NormUnit { get; set; } = string.Empty;

        /// <summary>
        /// Формула объёма работ
        /// </summary>
        public string Formula { get; set; } = string.Empty;

        /// <summary>
        /// Исходная формула нормы
        /// </summary>
        public string FormulaNrm { get; set; } = string.Empty;

        /// <summary>
        /// Объём работ
        /// </summary>
        public double Value { get; set; }

        public double Price { get; set; }

        public string SectionId { get; set; } = string.Empty;

        public string SectionNum { get; set; } = string.Empty;

        public string FormulaVol { get; set; } = string.Empty;

        public string Equipment { get; set; } = string.Empty;

        public string NormLink { get; set; } = string.Empty;

        public string NormFadd { get; set; } = string.Empty;

        public string BillName { get; set; } = string.Empty;

        public string BillMode { get; set; } = string.Empty;

        public string BillComm { get; set; } = string.Empty;

        /// <summary>
        /// Costs starts as zero costs, and a stored entity older than version 6 leaves it that way.
        /// </summary>
        public CostInfo Costs { get; set; } = new CostInfo();

        /// <summary>
        /// Null lists are written as empty arrays, and HasResources and HasCorrection test them
        /// without failing on null.
        /// </summary>
        public List<NormResource> Resources { get; set; } = new List<NormResource>();

        public List<NormFormulaParameter> FormulaParams { get; set; } = new List<NormFormulaParameter>();

        public List<NormCorrection> Corrections { get; set; } = new List<NormCorrection>();

        /// <summary>
        /// Описание ошибки во время вычисления объёма работ
        /// </summary>
        public string ErrorInfo { get; set; } = string.Empty;

        /// <summary>
        /// An ErrorInfo that holds only whitespace also counts as a valid volume.
        /// </summary>
        public bool IsValidValue => string.IsNullOrWhiteSpace(ErrorInfo);

        /// <summary>
        /// Any norm with Number 0 counts as the exclusion marker, not only one made by
        /// CreateIgnoredElementNorm.
        /// </summary>
        public bool IsIgnoredElement => Number == _ignoredNormNumber;

        /// <summary>
        /// A formula containing '¦' marks a norm whose volume comes from a schedule.
        /// </summary>
        public bool IsSpecNorm => !string.IsNullOrWhiteSpace(Formula) && Formula.Contains("¦");

        /// <summary>
        /// A null Resources gives a null count, and the lifted comparison with 0 is then false.
        /// </summary>
        public bool HasResources => Resources?.Count > 0;

        public bool HasCorrection => Corrections?.Count > 0;

        /// <summary>
        /// The corrections as one line, e.g. "ТЧ-1 (ОЗП=1.15; ЭМ=1.2)"; coefficients equal to 1 are
        /// left out.
        /// </summary>
        public string CorrectionString => HasCorrection ? string.Join(", ", Corrections.Select(FormatCorrection)) : string.Empty;

        /// <summary>
        /// Version -1 asks for the GUID of the current version, which is the one
        /// CreateExtensibleStorage writes.
        /// </summary>
        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        public NormModel() { }

        /// <summary>
        /// Throws when the entity is null, invalid, or of an unknown schema version.
        /// </summary>
        public NormModel(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create NormModel from invalid entity");
            }
        }

        /// <summary>
        /// The marker norm that excludes the whole element from the estimate.
        /// </summary>
        public static NormModel CreateIgnoredElementNorm()
        {
            // LayerId -1 ties the marker to the whole element rather than to one layer.
            return new NormModel { Name = "Исключён из сметного расчёта", Number = _ignoredNormNumber, LayerId = -1 };
        }

        public Entity CreateExtensibleStorage()
        {
            // Entities are written with the current schema, so the current version must be at
            // least the highest version in _stringFields (15) and above 5; otherwise a field
            // looked up here would be missing.
            var schema = GetOrCreateSchema();
            if (schema == null)
            {
                return null;
            }

            var entity = new Entity(schema);
            foreach (var field in _stringFields)
            {
                // A null text field is stored as an empty string.
                entity.Set(schema.GetField(field.Name), field.Get(this) ?? string.Empty);
            }

            entity.Set(schema.GetField("Number"), Number);
            entity.Set(schema.GetField("LayerId"), LayerId);
            entity.SetCustomDouble(schema.GetField("Value"), Value);
            entity.SetCustomDouble(schema.GetField("Price"), Price);

            // Builds or fetches the sub-schema before its field is set, so it exists even when the
            // list is empty and no element of the list would create it.
            NormResource.GetOrCreateSchema();
            entity.Set<IList<Entity>>(schema.GetField("Resources"), (Resources ?? new List<NormResource>()).Select(r => r.CreateExtensibleStorage()).ToList());
            NormFormulaParameter.GetOrCreateSchema();
            entity.Set<IList<Entity>>(schema.GetField("FormulaParams"), (FormulaParams ?? new List<NormFormulaParameter>()).Select(p => p.CreateExtensibleStorage()).ToList());
            NormCorrection.GetOrCreateSchema();
            entity.Set<IList<Entity>>(schema.GetField("Corrections"), (Corrections ?? new List<NormCorrection>()).Select(c => c.CreateExtensibleStorage()).ToList());
            CostInfo.GetOrCreateSchema();
            // With null Costs, the Costs field stays unset in the entity.
            if (Costs != null)
            {
                entity.Set(schema.GetField("Costs"), Costs.CreateExtensibleStorage());
            }

            return entity;
        }

        /// <summary>
        /// Reads only the fields of the entity's schema version; the others keep their defaults.
        /// </summary>
        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                return false;
            }

            // The version comes from the entity's schema GUID; an unknown GUID gives a negative
            // version, and the read fails with false.
            int version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            var schema = version < 0 ? null : GetOrCreateSchema(version);
            if (schema == null)
            {
                return false;
            }

            // Only the text fields the version already had are read. For example, a version-7
            // entity fills the nine fields from Code to SectionNum, and FormulaVol through
            // BillComm keep their empty defaults.
            foreach (var field in _stringFields.Where(f => f.Version <= version))
            {
                field.Set(this, entity.Get<string>(schema.GetField(field.Name)));
            }

            Number = entity.Get<int>(schema.GetField("Number"));
            LayerId = entity.Get<int>(schema.GetField("LayerId"));
            Value = entity.GetCustomDouble(schema.GetField("Value"));
            // The lists are replaced, not merged, with sub-objects built from the stored
            // sub-entities.
            Resources = entity.Get<IList<Entity>>(schema.GetField("Resources")).Select(e => new NormResource(e)).ToList();
            FormulaParams = entity.Get<IList<Entity>>(schema.GetField("FormulaParams")).Select(e => new NormFormulaParameter(e)).ToList();
            // These gates mirror the ones in GetOrCreateSchema: a version-2 entity gets
            // Corrections but keeps Price at 0 and the default Costs.
            if (version > 1)
            {
                Corrections = entity.Get<IList<Entity>>(schema.GetField("Corrections")).Select(e => new NormCorrection(e)).ToList();
            }

            if (version > 2)
            {
                Price = entity.GetCustomDouble(schema.GetField("Price"));
            }

            if (version > 5)
            {
                var costs = entity.Get<Entity>(schema.GetField("Costs"));
                // An unset or invalid Costs sub-entity leaves the existing Costs object in place.
                if (costs != null && costs.IsValid())
                {
                    Costs = new CostInfo(costs);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the registered schema of a version, or builds it; a negative version means the
        /// current one. The fields of a version must match the reads in UpdateFromExtensibleStorage.
        /// </summary>
        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            var schema = NormsSchemaRepository.GetSchema(typeof(NormModel), version);
            // A schema already registered for the version is returned unchanged.
            if (schema != null)
            {
                return schema;
            }

            var schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormModel), version));
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
            schemaBuilder.SetVendorId("VALBEVEL");
            schemaBuilder.SetSchemaName("NormModel");
            foreach (var field in _stringFields.Where(f => f.Version <= version))
            {
                schemaBuilder.AddSimpleField(field.Name, typeof(string));
            }

            schemaBuilder.AddSimpleField("Number", typeof(int)).SetDocumentation("Номер нормы");
            schemaBuilder.AddSimpleField("LayerId", typeof(int)).SetDocumentation("Слой");
            schemaBuilder.AddSimpleField("Value", typeof(double)).SetCustomUnitType().SetDocumentation("Объём работ");
            // Each array field's sub-schema GUID belongs to the same version of the sub-type, so a
            // version-N NormModel nests version-N resources and parameters.
            schemaBuilder.AddArrayField("Resources", typeof(Entity))
                .SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormResource), version));
            schemaBuilder.AddArrayField("FormulaParams", typeof(Entity))
                .SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormFormulaParameter), version));
            if (version > 1)
            {
                schemaBuilder.AddArrayField("Corrections", typeof(Entity))
                    .SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormCorrection), version));
            }

            if (version > 2)
            {
                schemaBuilder.AddSimpleField("Price", typeof(double)).SetCustomUnitType().SetDocumentation("Стоимость");
            }

            if (version > 5)
            {
                schemaBuilder.AddSimpleField("Costs", typeof(Entity))
                    .SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(CostInfo), version));
            }

            return schemaBuilder.Finish();
        }

        public override int GetHashCode()
        {
            // Uses a subset of the values Equals compares, so equal norms hash alike; a null Code
            // or Name adds 0.
            return (Code?.GetHashCode() ?? 0) ^ (Name?.GetHashCode() ?? 0) ^ Number ^ LayerId ^ Value.GetHashCode();
        }

        /// <summary>
        /// Norms are equal when their stored values and their resources' values are.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Text fields are compared through _stringFields, Costs through static Equals (two
            // nulls are equal), resources by their formatted values in list order, and corrections
            // by CorrectionString; FormulaParams take no part.
            return obj is NormModel other
                   && _stringFields.All(f => f.Get(this) == f.Get(other))
                   && Number == other.Number && LayerId == other.LayerId && Value == other.Value && Price == other.Price
                   && Equals(Costs, other.Costs)
                   && ResourceValues(this).SequenceEqual(ResourceValues(other))
                   && CorrectionString == other.CorrectionString;
        }

        private static IEnumerable<string> ResourceValues(NormModel norm)
        {
            // Each resource becomes one string of six values joined by '|', so two lists are equal
            // only when they have the same values in the same order; a null list counts as empty.
            return (norm.Resources ?? new List<NormResource>()).Select(r => $"{r.Code}|{r.Name}|{r.ResourceNorm}|{r.FNorm}|{r.Price}|{r.ErrorInfo}");
        }

        private static string FormatCorrection(NormCorrection correction)
        {
            // Rounding to six decimals drops coefficients such as 1.0000001 as well as exactly 1;
            // the kept ones are printed with the current culture, so 1.15 may appear as "1,15".
            var coefficients = new[]
                {
                    ("ОЗП", correction.Salary), ("ЭМ", correction.Machine), ("ЗПМ", correction.Machinist),
                    ("МАТ", correction.Material), ("ТЗ", correction.Labor), ("ТЗМ", correction.LaborMachinist)
                }
                .Where(c => Math.Round(c.Item2, 6) != 1)
                .Select(c => $"{c.Item1}={c.Item2}");
            // When every coefficient equals 1, the result is the code followed by " ()".
            return $"{correction.Code} ({string.Join("; ", coefficients)})";
        }

        /// <summary>
        /// The text fields of the schema with the version from which each is stored.
        /// </summary>
        private static readonly (string Name, int Version, Func<NormModel, string> Get, Action<NormModel, string> Set)[] _stringFields =
        {
            ("Code", 1, n => n.Code, (n, v) => n.Code = v),
            ("Name", 1, n => n.Name, (n, v) => n.Name = v),
            ("NormType", 1, n => n.NormType, (n, v) => n.NormType = v),
            ("NormUnit", 1, n => n.NormUnit, (n, v) => n.NormUnit = v),
            ("Formula", 1, n => n.Formula, (n, v) => n.Formula = v),
            ("FormulaNrm", 2, n => n.FormulaNrm, (n, v) => n.FormulaNrm = v),
            ("ErrorInfo", 2, n => n.ErrorInfo, (n, v) => n.ErrorInfo = v),
            ("SectionId", 5, n => n.SectionId, (n, v) => n.SectionId = v),
            ("SectionNum", 7, n => n.SectionNum, (n, v) => n.SectionNum = v),
            ("FormulaVol", 9, n => n.FormulaVol, (n, v) => n.FormulaVol = v),
            ("Equipment", 12, n => n.Equipment, (n, v) => n.Equipment = v),
            ("NormLink", 13, n => n.NormLink, (n, v) => n.NormLink = v),
            ("NormFadd", 14, n => n.NormFadd, (n, v) => n.NormFadd = v),
            ("BillName", 15, n => n.BillName, (n, v) => n.BillName = v),
            ("BillMode", 15, n => n.BillMode, (n, v) => n.BillMode = v),
            ("BillComm", 15, n => n.BillComm, (n, v) => n.BillComm = v),
        };
    }
}
