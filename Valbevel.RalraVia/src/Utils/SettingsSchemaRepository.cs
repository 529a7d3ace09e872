using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Репозиторий версий ExtensibleStorage schema для хранения настроек.
    /// </summary>
    /// <remarks>
    /// При создании новой версии ExtensibleStorage schema, необходимо внести изменения в объект _versionMap.
    /// </remarks>
    internal static class SettingsSchemaRepository
    {
        /// <summary>
        /// Получить дескриптор указанной версии ExtensibleStorage schema для формата сметных расценок.
        /// </summary>
        /// <param name="version">Версия ExtensibleStorage schema для формата сметных расценок (если указано невалидное число, то возвращается самая последняя версия).</param>
        /// <returns>Дескриптор ExtensibleStorage schema для формата сметных расценок.</returns>
        public static Schema GetSchema(int version = -1)
        {
            var schemaGuid = GetSchemaGuid(version);
            // Empty only when the requested version is not in the map, since non-positive versions
            // were already mapped to the current one.
            if (schemaGuid == Guid.Empty)
            {
                return null;
            }

            // Returns null when the schema is not yet loaded in the session, so callers must
            // handle null either way.
            return Schema.Lookup(schemaGuid);
        }

        /// <summary>
        /// Получить GUID указанной версии ExtensibleStorage schema для формата сметных расценок.
        /// </summary>
        /// <param name="version">Версия ExtensibleStorage schema для формата сметных расценок (если указано невалидное число, то возвращается самая последняя версия).</param>
        /// <returns>GUID ExtensibleStorage schema для формата сметных расценок.</returns>
        public static Guid GetSchemaGuid(int version = -1)
        {
            // Zero and negative numbers mean "latest"; a positive number missing from the map gets
            // Guid.Empty, not the latest.
            if (version <= 0 && _versionMap.Count > 0)
            {
                version = CurrentVersion;
            }

            if (!_versionMap.ContainsKey(version))
            {
                return Guid.Empty;
            }

            return _versionMap[version];
        }

        /// <summary>
        /// Получить версию указанной ExtensibleStorage schema для формата сметных расценок.
        /// </summary>
        /// <param name="schema">ExtensibleStorage схема</param>
        /// <returns>Версия ExtensibleStorage schema для формата сметных расценок.</returns>
        public static int GetVersion(Schema schema)
        {
            // A schema object that is no longer valid is treated like null and gives -1.
            if (schema == null || !schema.IsValidObject)
            {
                return -1;
            }

            return GetVersion(schema.GUID);
        }

        public static int GetVersion(Guid schemaGuid)
        {
            // Linear search by value; it relies on no GUID appearing twice in the map, otherwise
            // the first key found wins.
            foreach (var item in _versionMap)
            {
                if (item.Value == schemaGuid)
                {
                    return item.Key;
                }
            }

            return -1;
        }

        /// <summary>
        /// Текущая версия формата сметных расценок.
        /// </summary>
        public static int CurrentVersion
        {
            // Relies on entries being added in ascending key order, so the last key is the highest
            // version; Last throws on an empty map.
            get { return _versionMap.Keys.Last(); }
        }

        /// <summary>
        /// Объект содержащий мапинг версий ExtensibleStorage schema для формата сметных расценок и GUID этих объектов
        /// </summary>
        /// <remarks>
        /// ВНИМАНИЕ! Значения GUID можно добавлять, но нельзя менять. Их нельзя использовать повторно!
        /// Иначе бедут возникать ошибки проверок, контроля сметы и т.п.
        /// Если вы меняете мапинг версий, необходимо будет ее также обновить в следующих репозиториях:
        /// - Common5d::Utils::VersionManager
        /// - Server5d::Server::DB::GESN::Parameters::Definitions::Data::SharedParameterVersion
        ///
        /// Также необходимо коммитить изменения как можно раньше, т.к. будут возникать проблемы с серверной частью в случае, если его версия будет отличаться от версии плагина.
        /// </remarks>
        private static Dictionary<int, Guid> _versionMap = new Dictionary<int, Guid>
        {
            // 5.0.0.0
            { 1, new Guid("6428D59B-56B1-4C8C-A302-EE1E79824ED4") },
            // 5.0.4.0
            { 2, new Guid("13B9FD4E-9D5B-4095-A80E-60EA4567AD04") },
            // 5.0.5.0
            { 3, new Guid("27316562-658B-4F13-902D-45C98552FCCF") },
            // 5.1.0.0
            { 4, new Guid("07961FC4-9E86-44E9-A04D-B3E7E03A32E0") },
            // 5.1.3.0 
            { 5, new Guid("9EC7E8F6-3E3B-42C1-836F-42CFA0514453") },
            // 5.2.0.0 
            { 6, new Guid("29831936-0770-4153-A7FF-55AF56BD6F4B") },
            // 5.2.2.0
            { 7, new Guid("5EC827BD-38F4-44ED-8F74-561813F28006") }
        };
    }
}
