/*
 * Checks how RegistryTools derives the mode and its folders from the registered Plugin path and a
 * bsm.ini beside it. Each test has its own PluginFolder and shares the "Registry" collection.
 */
using System.IO;
using System.Text;
using Valbevel.RalraVia.Utils;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    [Collection("Registry")]
    public class RegistryToolsTests
    {
        [Fact]
        public void ServerFolderWithIniTakesWorkingFolderFromItsFirstLine()
        {
            using (var plugin = new PluginFolder())
            {
                var work = Path.Combine(plugin.Root, "work");
                // The ini is written in code page 1251; only its first line, the working folder,
                // is used, and Data and Temp are made under it.
                File.WriteAllLines(Path.Combine(plugin.Root, "bsm.ini"), new[] { work, "ignored" }, Encoding.GetEncoding(1251));

                Assert.False(RegistryTools.IsAutonomusMode());
                Assert.Equal(work, RegistryTools.GetWorkingDirectory());
                Assert.Equal(Path.Combine(work, "Data"), RegistryTools.GetDataPathFromRegistry());
                Assert.Equal(Path.Combine(work, "Temp"), RegistryTools.GetTempPathFromRegistry());
            }
        }

        [Fact]
        public void ConfigExeIsAutonomousAndWorksInItsOwnFolder()
        {
            using (var plugin = new PluginFolder("CONFIG.EXE"))
            {
                // The ini names another folder, yet with CONFIG.EXE registered the working folder
                // stays the exe's own folder.
                File.WriteAllText(Path.Combine(plugin.Root, "bsm.ini"), "/elsewhere");

                Assert.True(RegistryTools.IsAutonomusMode());
                Assert.Equal(plugin.Root, RegistryTools.GetWorkingDirectory());
            }
        }

        [Fact]
        public void MissingKeyThrows()
        {
            using (new PluginFolder())
            {
                // The key is deleted inside the using block; PluginFolder.Dispose deletes it again
                // without throwing and then writes back the saved copy.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valbevel\5D Смета");

                Assert.ThrowsAny<System.Exception>(() => RegistryTools.GetDataPathFromRegistry());
            }
        }
    }
}
