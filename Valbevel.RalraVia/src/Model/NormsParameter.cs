/*
 * Maps a named norm value (name, numeric value, unit string and a changed flag) to and from a
 * Revit extensible-storage Entity. Writing needs GetOrCreateSchema for the current version;
 * reading looks up the entity's schema version through NormsSchemaRepository and reads fields from
 * that version's schema. NormUnitType is never stored; it is rebuilt from the NormUnit string on
 * load. Equality and hashing compare Name, NormUnitType, Value and NormUnit, ignoring IsChanged.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Model
{
    public class NormsParameter : IEntityElement
    {
        public string Name { get; set; }

        public ForgeTypeId NormUnitType { get; set; }

        public double Value { get; set; }

        public string NormUnit { get; set; }

        public bool IsChanged { get; set; }

        public Guid SchemaGuid
        {
            get
            {
                return NormsSchemaRepository.GetSchemaGuid(this.GetType(), -1);
            }
        }

        /// <summary>
        /// Other properties keep their defaults: null strings, zero Value and false IsChanged.
        /// </summary>
        public NormsParameter()
        {
            NormUnitType = SpecTypeId.Custom;
        }

        /// <summary>
        /// Throws when UpdateFromExtensibleStorage fails, that is for a null or invalid entity, an
        /// unrecognised schema GUID or a missing schema.
        /// </summary>
        public NormsParameter(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create NormsParameter from invalid entity");
            }
        }

        /// <summary>
        /// Returns null if no schema can be obtained; otherwise the entity is built against the
        /// current schema version, and NormUnitType is left out.
        /// </summary>
        public Entity CreateExtensibleStorage()
        {
            var schema = GetOrCreateSchema();
            if (schema == null)
            {
                return null;
            }

            var oEntity = new Entity(schema);

            var fieldName = schema.GetField("Name");
            oEntity.Set(fieldName, Name);
              
            var fieldValue = schema.GetField("Value");
            oEntity.SetCustomDouble(fieldValue, Value);

            var fieldNormUnit = schema.GetField("NormUnit");
            oEntity.Set(fieldNormUnit, NormUnit);

            var fieldIsChanged = schema.GetField("IsChanged");
            oEntity.Set(fieldIsChanged, IsChanged);
            return oEntity;
        }

        /// <summary>
        /// A negative version means the entity's schema GUID is not one the repository knows for
        /// this type, so nothing is read and false is returned.
        /// </summary>
        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity is null || !entity.IsValid())
            {
                return false;
            }

            var version = NormsSchemaRepository.GetVersion(this.GetType(), entity.SchemaGUID);
            if (version < 0)
            {
                return false;
            }
            var schema = GetOrCreateSchema(version);
            if (schema is null)
            {
                return false;
            }

            Name = entity.Get<string>(schema.GetField("Name"));
            Value = entity.GetCustomDouble(schema.GetField("Value"));
            NormUnit = entity.Get<string>(schema.GetField("NormUnit"));
            // The unit type is derived from the stored unit string, so a round trip keeps
            // NormUnitType only as far as the converter can recover it.
            NormUnitType = UnitTypeConverter.GetUnitTypeFromUnitString(NormUnit);
            IsChanged = entity.Get<bool>(schema.GetField("IsChanged"));

            return true;
        }

        /// <summary>
        /// A negative version selects CurrentVersion; the schema is built only when the repository
        /// returns none for that type and version.
        /// </summary>
        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }
            var oSchema = NormsSchemaRepository.GetSchema(typeof(NormsParameter), version);
            if (oSchema is null)
            {
                var oSchemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormsParameter), version));
                oSchemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                // Anyone may read these entities, but only the vendor set below may write them.
                oSchemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);

                oSchemaBuilder.SetVendorId("VALBEVEL");
                oSchemaBuilder.SetSchemaName("NormParameter");

                oSchemaBuilder.AddSimpleField("Name", typeof(string))
                    .SetDocumentation("Название");

                var fieldValue = oSchemaBuilder.AddSimpleField("Value", typeof(double));
                // Declares a custom unit spec for the double field, matching the SetCustomDouble
                // and GetCustomDouble calls used to write and read it.
                fieldValue.SetCustomUnitType();
                fieldValue.SetDocumentation("Значение");

                oSchemaBuilder.AddSimpleField("NormUnit", typeof(string))
                    .SetDocumentation("Единица измерения");

                oSchemaBuilder.AddSimpleField("IsChanged", typeof(bool))
                    .SetDocumentation("Признак изменения пользовательского параметра");

                oSchema = oSchemaBuilder.Finish();
            }

            return oSchema;
        }

        public override int GetHashCode()
        {
            // IsChanged is left out, as in CheckEquality, so values equal by Equals hash alike.
            return (Name?.GetHashCode() ?? 0) ^ NormUnitType.GetHashCode() ^ Value.GetHashCode() ^ (NormUnit?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null)
                return false;

            // Exact type match: a subclass instance never equals a plain NormsParameter.
            if (this.GetType() != obj.GetType())
                return false;

            return CheckEquality(this, (NormsParameter)obj);
        }

        protected static bool CheckEquality(NormsParameter first, NormsParameter second)
        {
            // Value is compared with exact double equality, so 0.1+0.2 and 0.3 count as different.
            return first.Name == second.Name && first.NormUnitType == second.NormUnitType && 
                first.Value == second.Value && first.NormUnit == second.NormUnit;
        }
    }
}
