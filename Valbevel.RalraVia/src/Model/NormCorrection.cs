/*
 * Stores a set of norm correction coefficients on Revit elements through Extensible Storage by
 * serializing the whole object into one byte-array field. CreateExtensibleStorage builds an entity
 * against the current-version schema. UpdateFromExtensibleStorage finds the version from the
 * entity's schema GUID, reads the bytes with that version's schema, deserializes them and copies
 * the values into this instance. Both paths use GetOrCreateSchema, which reuses a schema that
 * NormsSchemaRepository returns and builds one only when none is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Required by BinaryFormatter, which refuses to serialize types not marked this way, since
    /// this instance itself is what gets stored.
    /// </summary>
    [Serializable]
    public class NormCorrection : IEntityElement
    {
        private const string _binaryDataFieldName = "BinaryData";

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public double Salary { get; set; } = 1;
        public double Machine { get; set; } = 1;
        public double Machinist { get; set; } = 1;
        public double Material { get; set; } = 1;
        public double Labor { get; set; } = 1;
        public double LaborMachinist { get; set; } = 1;
        public int? ToVolume { get; set; } = null;
        
        public NormCorrection() { }

        /// <summary>
        /// Applies one value to all six multipliers and leaves Code, Name and Reason empty and
        /// ToVolume null; for example new NormCorrection(1.2) sets Salary through LaborMachinist
        /// all to 1.2.
        /// </summary>
        public NormCorrection(double correction)
        {
            Salary = correction;
            Machine = correction;
            Machinist = correction;
            Material = correction;
            Labor = correction;
            LaborMachinist = correction;
        }

        /// <summary>
        /// Throws rather than return a partly filled object when the entity is null, invalid, of an
        /// unknown schema version or cannot be deserialized.
        /// </summary>
        public NormCorrection(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
                throw new Exception("Attempt to create NormCorrection from invalid entity");
        }

        public Entity CreateExtensibleStorage()
        {
            var schema = GetOrCreateSchema();
            if (schema == null)
                return null;

            var result = new Entity(schema);
            var field = schema.GetField(_binaryDataFieldName);
            // The whole object goes into the bytes, so added properties need no new schema field
            // but still have to be copied in CopyFrom.
            result.Set(field, ObjectToBinary(this));
            return result;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                return false;

            // The version comes from the entity's own schema GUID, so data written under an older
            // schema is read through that schema's field; a negative result is treated as
            // unreadable.
            var version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            if (version < 0)
                return false;

            var schema = GetOrCreateSchema(version);
            if (schema == null)
                return false;

            var bytes = entity.Get<IList<byte>>(schema.GetField(_binaryDataFieldName));
            // BinaryToObject yields null on any deserialization failure, and the type pattern also
            // rejects an object of another type, so both cases return false and leave this
            // instance unchanged.
            if (!(BinaryToObject(bytes) is NormCorrection corr))
                return false;

            // POCO copy
            CopyFrom(corr);
            return true;
        }

        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
                version = NormsSchemaRepository.CurrentVersion;

            var schema = NormsSchemaRepository.GetSchema(typeof(NormCorrection), version);
            if (schema == null)                
            {
                var schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormCorrection), version));
                // Anyone can read the entity, but with Vendor write access Revit only lets an
                // add-in whose vendor ID matches the one set below write it.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName("Correction");
                    
                var binaryArrayField = schemaBuilder.AddArrayField(_binaryDataFieldName, typeof(Byte));
                binaryArrayField.SetDocumentation("Поправка");

                schema = schemaBuilder.Finish();
            }
            return schema;
        }

        private IList<Byte> ObjectToBinary(object obj)
        {
            if (obj == null)
                return null;

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);

            return ms.ToArray();
        }

        private object BinaryToObject(IList<Byte> bytes)
        {
            object obj = null;

            try
            {
                var m = new MemoryStream();
                var bf = new BinaryFormatter();
                // The binder gets this type's full name and is consulted when types in the stream
                // are resolved.
                bf.Binder = new EntityDeserializationBinder(GetType().ToString());
                m.Write(bytes.ToArray(), 0, bytes.Count);
                // Rewinds after writing, otherwise Deserialize would start at the end of the
                // stream.
                m.Seek(0, System.IO.SeekOrigin.Begin);
                obj = bf.Deserialize(m);
            }
            catch (Exception ex)
            {
                Logger.ErrorException(nameof(NormCorrection) + "." + nameof(BinaryToObject), ex);
            }
            return obj;
        }

        /// <summary>
        /// Copies property by property into the existing instance; a property added to the class
        /// must also be added here or its stored value is lost on load.
        /// </summary>
        private void CopyFrom(NormCorrection other)
        {
            if (other == null)
                return;

            Code = other.Code;
            Name = other.Name;
            Reason = other.Reason;
            Salary = other.Salary;
            Machine = other.Machine;
            Machinist = other.Machinist;
            Material = other.Material;
            Labor = other.Labor;
            LaborMachinist = other.LaborMachinist;
            ToVolume = other.ToVolume;
        }
    }
}
