/*
 * Stores one name/value text pair of an element's norms as an extensible-storage entity whose
 * schema is versioned through NormsSchemaRepository. CreateExtensibleStorage always writes under
 * the current version's schema. UpdateFromExtensibleStorage reads under whatever version the
 * entity's schema GUID maps to, so entities written under an older schema still load.
 * GetOrCreateSchema builds a schema for a version only when the repository returns none. Two
 * instances are equal when both Name and Value match.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// A user text parameter of an element's norms, kept as an extensible-storage entity.
    /// </summary>
    public class NormsStringParameter : IEntityElement
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        public NormsStringParameter() { }

        public NormsStringParameter(Entity entity)
        {
            // Throws when the entity is null, invalid, or its schema GUID maps to no known version
            // of this type.
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create NormsStringParameter from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage()
        {
            var schema = GetOrCreateSchema();
            // A null schema gives the caller a null entity instead of an exception.
            if (schema == null)
            {
                return null;
            }

            var entity = new Entity(schema);
            entity.Set(schema.GetField("Name"), Name);
            entity.Set(schema.GetField("Value"), Value);
            return entity;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                return false;
            }

            // A negative version means the entity's schema GUID is not one of this type's
            // versions, so it is rejected.
            int version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            var schema = version < 0 ? null : GetOrCreateSchema(version);
            if (schema == null)
            {
                return false;
            }

            // Each version's schema is built with the same two field names, so reading by name
            // works for any version.
            Name = entity.Get<string>(schema.GetField("Name"));
            Value = entity.Get<string>(schema.GetField("Value"));
            return true;
        }

        public static Schema GetOrCreateSchema(int version = -1)
        {
            // The default of -1 stands for the current version.
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            var schema = NormsSchemaRepository.GetSchema(typeof(NormsStringParameter), version);
            if (schema == null)
            {
                // The schema gets the GUID the repository assigns to this version, so later
                // lookups by that version find it. Anyone may read it, but only the add-in with
                // the matching vendor id may write it.
                var schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormsStringParameter), version));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName("NormStringParameter");
                schemaBuilder.AddSimpleField("Name", typeof(string)).SetDocumentation("Название");
                schemaBuilder.AddSimpleField("Value", typeof(string)).SetDocumentation("Значение");
                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        public override int GetHashCode()
        {
            // Null counts as 0. XOR makes swapped pairs hash alike, e.g. Name "A", Value "A"
            // hashes to 0, but Equals still tells swapped pairs apart.
            return (Name?.GetHashCode() ?? 0) ^ (Value?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            return obj is NormsStringParameter other && Name == other.Name && Value == other.Value;
        }
    }
}
