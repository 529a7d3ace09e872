using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    /// <summary>
    /// Points HKCU\Software\Valbevel\5D Смета value Plugin at a file in a fresh temporary folder
    /// for one test, and removes both afterwards. Tests that use it share the "Registry" collection,
    /// so they never run at the same time.
    /// </summary>
    public sealed class PluginFolder : IDisposable
    {
        private const string KeyPath = @"Software\Valbevel\5D Смета";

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
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }
}
