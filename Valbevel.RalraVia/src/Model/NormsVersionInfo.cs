/*
 * Stores a single integer version stamp as an extensible-storage entity under one of two fixed
 * schemas, settings or norms. The kind is chosen by the constructor flag or by the schema GUID of
 * the entity being read. GetOrCreateSchema returns the schema already registered for the kind's
 * GUID and builds it only when none exists.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Version stamp of the project settings or of the stored norms, kept on a data-storage
    /// element under one of two schemas.
    /// </summary>
    public class NormsVersionInfo : IEntityElement
    {
        private static readonly Guid _settingsVersionGuid = new("0E3A5C41-7B2D-4F0A-9C61-5D8E2B7A4F13");
        private static readonly Guid _normsVersionGuid = new("A4C1E7D2-3B58-4E9F-8A06-71F2C9D3B5E8");

        private readonly bool _isSettingsVersion;

        /// <summary>
        /// -1 until a value is read from storage or assigned.
        /// </summary>
        public int Version { get; set; } = -1;

        public Guid SchemaGuid => _isSettingsVersion ? _settingsVersionGuid : _normsVersionGuid;

        public NormsVersionInfo(bool isSettingsVersion)
        {
            _isSettingsVersion = isSettingsVersion;
        }

        public NormsVersionInfo(Entity entity)
        {
            // Only the settings GUID selects the settings kind. A null entity or any other GUID
            // selects norms, and UpdateFromExtensibleStorage then rejects any mismatch, so the
            // constructor throws.
            _isSettingsVersion = entity?.SchemaGUID == _settingsVersionGuid;
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create NormsVersionInfo from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage()
        {
            // The schema is looked up, or built, on every write.
            var entity = new Entity(GetOrCreateSchema(_isSettingsVersion));
            entity.Set("Version", Version);
            return entity;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            // The GUID check stops a norms stamp from reading a settings entity, and the reverse.
            if (entity == null || !entity.IsValid() || entity.SchemaGUID != SchemaGuid)
            {
                return false;
            }

            Version = entity.Get<int>("Version");
            return true;
        }

        public static Schema GetOrCreateSchema(bool isSettingsVersion)
        {
            var guid = isSettingsVersion ? _settingsVersionGuid : _normsVersionGuid;
            // Lookup finds a schema already known to the session, so the builder runs only on
            // first use.
            var schema = Schema.Lookup(guid);
            if (schema == null)
            {
                var schemaBuilder = new SchemaBuilder(guid);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName(isSettingsVersion ? "SettingsVersion" : "NormsVersion");
                schemaBuilder.AddSimpleField("Version", typeof(int)).SetDocumentation("Версия");
                schema = schemaBuilder.Finish();
            }

            return schema;
        }
    }
}
