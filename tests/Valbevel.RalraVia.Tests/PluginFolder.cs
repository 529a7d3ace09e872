using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    /// <summary>
    /// Points HKCU\Software\Valbevel\5D Смета value Plugin at a file in a fresh temporary folder
    /// for one test; afterwards the folder is removed and the key put back as it was (or removed
    /// when there was none). Tests that use it share the "Registry" collection, so they never run
    /// at the same time.
    /// </summary>
    public sealed class PluginFolder : IDisposable
    {
        private const string KeyPath = @"Software\Valbevel\5D Смета";

        private readonly KeySnapshot _saved = KeySnapshot.Read(Registry.CurrentUser, KeyPath);

        /// <summary>
        /// The plug-in's log is set up once per process from the registry; it is set up here,
        /// before any test points the registry at a folder it later deletes.
        /// </summary>
        static PluginFolder()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Logger).TypeHandle);
        }

        public PluginFolder(string exeName = "bsm.exe")
        {
            Root = Path.Combine(Path.GetTempPath(), "ralravia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            ExePath = Path.Combine(Root, exeName);
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("Plugin", ExePath);
            }
        }

        public string Root { get; }

        public string ExePath { get; }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            _saved?.Write(Registry.CurrentUser, KeyPath);
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// A registry key's values and subkeys.
        /// </summary>
        private sealed class KeySnapshot
        {
            private readonly List<(string Name, object Value, RegistryValueKind Kind)> _values = new List<(string, object, RegistryValueKind)>();
            private readonly Dictionary<string, KeySnapshot> _subKeys = new Dictionary<string, KeySnapshot>();

            public static KeySnapshot Read(RegistryKey parent, string name)
            {
                using (var key = parent.OpenSubKey(name))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    var snapshot = new KeySnapshot();
                    foreach (var value in key.GetValueNames())
                    {
                        snapshot._values.Add((value, key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(value)));
                    }
                    foreach (var subKey in key.GetSubKeyNames())
                    {
                        snapshot._subKeys[subKey] = Read(key, subKey);
                    }
                    return snapshot;
                }
            }

            public void Write(RegistryKey parent, string name)
            {
                using (var key = parent.CreateSubKey(name))
                {
                    foreach (var (value, data, kind) in _values)
                    {
                        key.SetValue(value, data, kind);
                    }
                    foreach (var subKey in _subKeys)
                    {
                        subKey.Value.Write(key, subKey.Key);
                    }
                }
            }
        }
    }

    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }
}
