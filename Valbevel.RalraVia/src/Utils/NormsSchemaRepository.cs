/*
 * Maps storage schema version numbers to the Revit extensible storage schema GUID used for each
 * model type in that version, and resolves in both directions: from a type and version to a GUID
 * or loaded Schema, and from a GUID or Schema back to a version number. A version of zero or below
 * means the current version, which is the last key of the map. Misses come back as Guid.Empty,
 * null or -1, so callers have to check for those values. All state is the single static version
 * map, which the code here only reads after initialization.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Stateless apart from the static version map, so every member can be called at any time
    /// without setup. The overloads that take no Type resolve against NormsElement.
    /// </summary>
    internal static class NormsSchemaRepository
    {
        /// <summary>
        /// Returns the loaded schema for NormsElement at the given version. The default of -1
        /// selects the current version, as the Type overload describes.
        /// </summary>
        public static Schema GetSchema(int version = -1)
        {
            // Passes NormsElement as the element type, so this returns the same as calling the
            // Type overload with typeof(NormsElement).
            return GetSchema(typeof(NormsElement), version);
        }

        /// <summary>
        /// Resolves the GUID for elementType at version and asks Revit for the schema registered
        /// under it. Null means either that the type or version is not in the map, or that no
        /// schema with that GUID is loaded in the session.
        /// </summary>
        public static Schema GetSchema(Type elementType, int version = -1)
        {
            // The version defaulting and the missing-entry handling both happen inside
            // GetSchemaGuid.
            var schemaGuid = GetSchemaGuid(elementType, version);

            // Guid.Empty is the miss result of GetSchemaGuid. Returning early avoids calling
            // Schema.Lookup with a GUID that no mapped schema uses.
            if (schemaGuid == Guid.Empty)
            {
                return null;
            }

            // Schema.Lookup returns null when Revit has no schema with this GUID in memory, so a
            // non-empty GUID can still produce null here.
            return Schema.Lookup(schemaGuid);
        }

        /// <summary>
        /// NormsElement shortcut for GetSchemaGuid. Its GUID differs in every version from 1 to 16,
        /// so it is the entry that tells the versions apart.
        /// </summary>
        public static Guid GetSchemaGuid(int version = -1)
        {
            return GetSchemaGuid(typeof(NormsElement), version);
        }

        /// <summary>
        /// Two-level lookup: the version picks a per-version table, then elementType picks the GUID
        /// in it. Only exact Type keys match, so a derived or base type of a mapped type misses and
        /// returns Guid.Empty.
        /// </summary>
        public static Guid GetSchemaGuid(Type elementType, int version = -1)
        {
            // Any version of zero or below, including the default -1, is treated as the current
            // version. The Count check keeps CurrentVersion from calling Last() on an empty map,
            // which would throw.
            if (version <= 0 && _versionMap.Count > 0)
            {
                // With the map as initialised this is 16. For example,
                // GetSchemaGuid(typeof(CostInfo), 0) becomes a lookup in table 16.
                version = CurrentVersion;
            }

            // Fails for an unknown version such as 17, and for a type not yet mapped in that
            // version. NormCorrection appears from version 2, NormsStringParameter from version 4
            // and CostInfo from version 6, so GetSchemaGuid(typeof(CostInfo), 5) misses.
            if (!_versionMap.TryGetValue(version, out var map)
                || !map.TryGetValue(elementType, out var schemaGuid))
            {
                // Sentinel for both kinds of miss. Callers cannot tell from this value whether the
                // version or the type was missing.
                return Guid.Empty;
            }

            // A hit may be a GUID that other versions share for the same type. NormsParameter, for
            // example, keeps one GUID in versions 1 to 15.
            return schemaGuid;
        }

        /// <summary>
        /// Version lookup for a schema object. The version is found from its GUID alone, with no
        /// type restriction.
        /// </summary>
        public static int GetVersion(Schema schema)
        {
            // IsValidObject is false for a Revit object that is no longer usable. Checking it
            // before reading GUID avoids touching an invalid handle, and such a schema is reported
            // like null, as -1.
            if (schema == null || !schema.IsValidObject)
            {
                // Same -1 sentinel as an unmatched GUID, so callers cannot distinguish a null or
                // invalid schema from an unknown one.
                return -1;
            }

            // Delegates to the GUID overload. A schema GUID shared by several versions therefore
            // gets the first matching version, as described there.
            return GetVersion(schema.GUID);
        }

        /// <summary>
        /// Scans every version table for the GUID under any type and returns the first version
        /// whose table contains it. For a map filled in ascending key order and never changed,
        /// enumeration gives keys in that order in practice.
        /// </summary>
        public static int GetVersion(Guid schemaGuid)
        {
            // Linear over versions, and each ContainsValue is linear over that table's types, so a
            // miss checks all of them (16 tables of 6 to 9 entries).
            foreach (var kvp in _versionMap)
            {
                var map = kvp.Value;

                // Matches the GUID under any type. The NormsElementLayer GUID used in versions 1
                // to 15 therefore returns 1, and the CostInfo GUID used in versions 6 to 16
                // returns 6, whatever version actually wrote the data.
                if (map.ContainsValue(schemaGuid))
                {
                    // First hit wins, so later versions that reuse the same GUID are never
                    // reported by this overload.
                    return kvp.Key;
                }
            }

            // No table holds this GUID under any type.
            return -1;
        }
        /// <summary>
        /// Like the GUID-only overload, but only compares the slot for elementType. A GUID must
        /// belong to that type to match. A version whose table lacks the type, such as CostInfo in
        /// versions 1 to 5, is skipped.
        /// </summary>
        public static int GetVersion(Type elementType, Guid schemaGuid)
        {
            // Same scan order as the untyped overload, so a GUID the type keeps across versions
            // still resolves to the earliest one. For NormModel, the GUID shared by versions 3 and
            // 4 returns 3.
            foreach (var kvp in _versionMap)
            {
                // The per-version table holding each type's GUID for that version.
                var map = kvp.Value;

                // Both conditions are needed: TryGetValue skips versions without the type, and the
                // equality check rejects a table whose GUID for this type differs.
                if (map.TryGetValue(elementType, out var guid) && guid == schemaGuid)
                {
                    // For NormsElement every version has its own GUID, so this result identifies
                    // exactly one version. For most other types it is only the earliest version
                    // using that GUID.
                    return kvp.Key;
                }
            }

            // Either no version maps elementType, or none maps it to this GUID.
            return -1;
        }

        /// <summary>
        /// Takes the last key in the dictionary's enumeration order, which is 16 for the map as
        /// initialised. It throws on an empty map, which is why GetSchemaGuid checks Count before
        /// reading it.
        /// </summary>
        public static int CurrentVersion => _versionMap.Keys.Last();

        /// <summary>
        /// Version number mapped to a table of model type and schema GUID. Each table lists every
        /// type stored in that version. A type keeps its GUID across versions until its schema
        /// changes, for example NormsElement alone between versions 7 and 8. Version 16 gives new
        /// GUIDs to all types except CostInfo. Keys run 1 to 16 in insertion order, and
        /// CurrentVersion depends on the newest one coming last.
        /// </summary>
        private static Dictionary<int, Dictionary<Type, Guid>> _versionMap = new()
        {
            #region v1.0.0
            [1] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("400521F6-3785-468A-B878-86CB3F93B7BF"),
                [typeof(NormModel)]                = new("8425781C-5A0D-44AF-95B4-4FB3D9ED1A93"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("ACECA28D-C65A-4E5E-8F5F-7F63D2CECA25"),
            },
            #endregion
            #region v1.2.2.0
            [2] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("A1F2ED39-53B6-48EB-A401-6524AAE50A95"),
                [typeof(NormModel)]                = new("70B73575-EE02-4C47-BA4D-A7AF56102483"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("B17B425C-C256-4D84-B416-D747125474C8"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
            },
            #endregion
            #region v1.0.2
            [3] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("8215F89E-6E0B-488D-A306-660FB4147A17"),
                [typeof(NormModel)]                = new("50E38A7E-4BB5-4A27-8759-71B73FFAB325"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("D1A34BF8-88FD-4E7E-843F-3AD07488B51E"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
            },
            #endregion v1.0.2
            #region v1.0.5
            [4] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("C46A0107-EEE5-4C1D-8026-267112B14122"),
                [typeof(NormModel)]                = new("50E38A7E-4BB5-4A27-8759-71B73FFAB325"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("D1A34BF8-88FD-4E7E-843F-3AD07488B51E"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
            },
            #endregion v1.0.5
            #region release-1.0.7
            [5] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("707810CF-2A5C-48DF-9DD9-29AD7D9DF0EE"),
                [typeof(NormModel)]                = new("53C4D263-839A-451E-99FB-93D42F3C9B13"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("0B264118-B769-4395-8375-4904323CD501"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
            },
            #endregion release-1.0.7
            #region v. 1.1.0
            [6] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("95B3E4B2-3FF9-4B08-8853-3AE1F7C9AA47"),
                [typeof(NormModel)]                = new("06817621-D563-4AD7-97A8-AFA108E18AED"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("FDD028EA-F695-48EA-9E13-0F6545D4D9C0"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion
            #region v. 1.2.1
            [7] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("F67629D7-F352-4228-B213-B267BD90858A"),
                [typeof(NormModel)]                = new("BBFE339F-EDFA-481E-8784-A5F692A6DE90"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("FDD028EA-F695-48EA-9E13-0F6545D4D9C0"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion
            #region v 1.2.2.1
            [8] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("4CC42A71-DA06-4484-9A04-CDEEE707D921"),
                [typeof(NormModel)]                = new("BBFE339F-EDFA-481E-8784-A5F692A6DE90"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("FDD028EA-F695-48EA-9E13-0F6545D4D9C0"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion
            #region v 1.2.2.1
            [9] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("0F62B646-3EBB-478B-B077-8FFA7BAB531F"),
                [typeof(NormModel)]                = new("750FFAB0-B486-4F32-BC32-933F7BFC5FA4"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("FDD028EA-F695-48EA-9E13-0F6545D4D9C0"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion
            #region v 1.2.2.3
            [10] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("012F0840-191E-4782-AC72-30AE3536ECD1"),
                [typeof(NormModel)]                = new("6904DAF7-F62B-43DE-AC47-234E08CFAF6F"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("484624B8-E013-4D2A-B743-AC937329F879"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.2.3
            #region release_1.2.3.7
            [11] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("C32B5D16-DA14-450D-B1BA-B18EC6EE0BF2"),
                [typeof(NormModel)]                = new("9EAC81EC-8F51-4D8C-96CE-D170D696535A"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("88840A5B-6782-4FDC-86F7-FA9A67983695"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.7
            #region release_1.2.3.9
            [12] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("D6C089FD-E16C-47CB-9292-D97DDDB2EE78"),
                [typeof(NormModel)]                = new("1D1B6F83-B75D-41F2-8F78-5C72DF8D1A9A"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("DAAAE1C2-D261-4CC8-BA00-6E43CBB946A3"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.9
            #region release_1.2.3.14
            [13] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("3B37ECE8-980E-4A05-A182-F20F24949FE2"),
                [typeof(NormModel)]                = new("1AF6215B-04FF-49EE-914C-60E62CB24B98"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("DAAAE1C2-D261-4CC8-BA00-6E43CBB946A3"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.14
            #region release_1.2.3.15
            [14] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("D7D35888-AD64-4AAF-998D-619FA1917E87"),
                [typeof(NormModel)]                = new("956B1B28-6BDC-4BFF-9822-51E78512DA1F"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("DAAAE1C2-D261-4CC8-BA00-6E43CBB946A3"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.15
            #region release_1.2.3.16
            [15] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("E4DB01A0-17C1-4614-AF1A-B81AB18D5367"),
                [typeof(NormModel)]                = new("AE03028F-735C-4BE5-8DBC-31B523EFF2D9"),
                [typeof(NormsElementLayer)]        = new("B45D7EAE-CCC7-4F24-AB02-2984127038F0"),
                [typeof(NormsParameter)]           = new("36214E7D-58DB-4F65-A8B2-446694F8EC95"),
                [typeof(NormFormulaParameter)]     = new("32D47B83-4C3B-48F3-A0ED-278F5C510F8C"),
                [typeof(NormResource)]             = new("3A0AD4D7-0569-4B58-8BD8-59F03085CC3A"),
                [typeof(NormCorrection)]           = new("AFCB32D8-3A8A-4137-8D32-227557BF4EEA"),
                [typeof(NormsStringParameter)]     = new("B0E5C81D-06ED-4087-97FC-8C403216CCC0"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.16
            #region release_1.2.3.17
            [16] = new Dictionary<Type, Guid>
            {
                [typeof(NormsElement)]             = new("451C2089-0D7A-40A8-803E-8EE092BA7264"),
                [typeof(NormModel)]                = new("F27AA273-DCA0-4A58-921F-3AADC9DD39C1"),
                [typeof(NormsElementLayer)]        = new("5DF58BC2-DAFE-4D23-A568-787FAE1EC84D"),
                [typeof(NormsParameter)]           = new("96B0D142-7CD3-4FC5-B520-6569DC4074E4"),
                [typeof(NormFormulaParameter)]     = new("BB620B6A-957A-4A35-97D9-3DAD2304F827"),
                [typeof(NormResource)]             = new("1A770F26-E3DC-41B1-8040-AE42FB094ECD"),
                [typeof(NormCorrection)]           = new("B53C5AA6-AE59-4518-894D-4CA0672D4D2E"),
                [typeof(NormsStringParameter)]     = new("8C3D5DAD-C2DB-4145-B536-6904C5300E09"),
                [typeof(CostInfo)]                 = new("2325B691-38BA-44B4-808A-69E4D7BE4786"),
            },
            #endregion release_1.2.3.17
        };
    }
}
