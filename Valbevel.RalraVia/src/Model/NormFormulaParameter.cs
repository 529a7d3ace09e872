/*
 * Persists a named numeric range on Revit elements through Extensible Storage, with one schema
 * field per property rather than a serialized blob. CreateExtensibleStorage writes Name, MinValue
 * and MaxValue into an entity for the current schema version, and UpdateFromExtensibleStorage
 * reads them back using the schema of the version the entity was written with. Equals and
 * GetHashCode give value equality over the same three properties.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;

namespace Valbevel.RalraVia.Model
{
    public class NormFormulaParameter : IEntityElement
    {
        #region Members

        public string Name { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        #endregion

        #region Constructor

        public NormFormulaParameter() { }

        /// <summary>
        /// Throws rather than leave default values when the entity cannot be read.
        /// </summary>
        public NormFormulaParameter(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
                throw new Exception("Attempt to create NormsParameter from invalid entity");
        }

        #endregion

        #region Methods

        public Entity CreateExtensibleStorage()
        {
            Schema schema = GetOrCreateSchema();
            if (schema == null) return null;
            
            Entity entity = new Entity(schema);
            // These field names must match the ones declared in GetOrCreateSchema exactly, or
            // GetField finds no field.
            entity.Set(schema.GetField("Name"), Name);
            // Doubles go through the project's custom-double helpers, which pair with the fields
            // declared with SetCustomUnitType.
            entity.SetCustomDouble(schema.GetField("MinValue"), MinValue);
            entity.SetCustomDouble(schema.GetField("MaxValue"), MaxValue);            

            return entity;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid()) return false;

            int version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            if (version < 0) return false;

            Schema schema = GetOrCreateSchema(version);
            if (schema == null) return false;
            
            // Properties are overwritten in place only after every check passes; an early false
            // leaves them as they were.
            Name = entity.Get<string>(schema.GetField("Name"));
            MinValue = entity.GetCustomDouble(schema.GetField("MinValue"));
            MaxValue = entity.GetCustomDouble(schema.GetField("MaxValue"));            
            return true;
        }

        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
                version = NormsSchemaRepository.CurrentVersion;

            Schema schema = NormsSchemaRepository.GetSchema(typeof(NormFormulaParameter), version);
                        
            if (schema == null)
            {
                var schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormFormulaParameter), version));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public)
                    .SetWriteAccessLevel(AccessLevel.Vendor)
                    .SetVendorId("VALBEVEL")
                    .SetSchemaName("NormParameter");

                schemaBuilder.AddSimpleField("Name", typeof(string))
                    .SetDocumentation("Название");

                var minValueField = schemaBuilder.AddSimpleField("MinValue", typeof(double));
                // Set on both range fields so they match the custom-double read and write calls.
                minValueField.SetCustomUnitType();
                minValueField.SetDocumentation("Минимальное значение");

                var maxValueField = schemaBuilder.AddSimpleField("MaxValue", typeof(double));
                maxValueField.SetCustomUnitType();
                maxValueField.SetDocumentation("Максимальное значение");

                schema = schemaBuilder.Finish();
            }
            return schema;
        }

        public override int GetHashCode()
            => (Name?.GetHashCode() ?? 0) ^ MinValue.GetHashCode() ^ MaxValue.GetHashCode();

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null) return false;
            // Requires the exact same runtime type, so a derived-type instance never equals a base
            // instance even with identical values.
            if (GetType() != obj.GetType()) return false;

            return CheckEquality(this, (NormFormulaParameter)obj);
        }

        protected static bool CheckEquality(NormFormulaParameter first, NormFormulaParameter second)
        {
            // Doubles are compared exactly, so 0.1 + 0.2 and 0.3 count as different; two null
            // names count as equal.
            return first.Name == second.Name && first.MinValue == second.MinValue && first.MaxValue == second.MaxValue;
        }

        #endregion
    }
}
