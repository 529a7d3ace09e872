/*
 * Tests the window that chooses elements for setting norms and the launch of the external norms
 * module. Walls are stored with no norms, with norms, or as added or changed, and
 * SelectionWindowViewModel narrows them by SelectionMode. The module test registers a shell script
 * as the module, runs RunWaitExternalApp on a worker task and checks the arguments and the running
 * flag while it runs and after it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.ViewModels;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    [Collection("Registry")]
    public class NormsSetTests
    {
        private static Wall Wall(Document doc, NormsElement norms)
        {
            var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена");
            // A null argument leaves the wall with no stored norms entity at all.
            if (norms != null)
                StoredNormsTests.Store(wall, norms);
            return wall;
        }

        [Fact]
        public void SelectionWindowOffersElementsWithoutNormsByDefaultAndEachQuickMode()
        {
            using var plugin = new PluginFolder();
            var doc = new Document("Проект");
            var with = Wall(doc, new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } });
            var without = Wall(doc, null);
            // By the mode table below, NormsElement(true) counts as added and an empty
            // NormsElement as changed.
            var added = Wall(doc, new NormsElement(true));
            var changed = Wall(doc, new NormsElement());

            var vm = new SelectionWindowViewModel(doc);
            Func<long[]> ids = () => vm.ElementIds.Select(id => id.Value).OrderBy(v => v).ToArray();
            Func<Element[], long[]> expected = els => els.Select(e => e.Id.Value).OrderBy(v => v).ToArray();

            // The default mode offers every wall without norms, which here includes the added and
            // changed ones.
            Assert.Equal(expected(new Element[] { without, added, changed }), ids());
            Assert.True(vm.IsValid);
            var modes = new Dictionary<SelectionMode, Element[]>
            {
                { SelectionMode.SelectAll, new Element[] { with, without, added, changed } },
                { SelectionMode.SelectWith, new Element[] { with } },
                { SelectionMode.SelectAdded, new Element[] { added } },
                { SelectionMode.SelectChanged, new Element[] { changed } },
                { SelectionMode.SelectChangedAndAdded, new Element[] { added, changed } }
            };
            foreach (var mode in modes)
            {
                vm.SelectedSelectionMode = mode.Key;
                Assert.Equal(expected(mode.Value), ids());
            }

            // Nothing without norms: the window's OK stays disabled.
            Assert.False(new SelectionWindowViewModel(new Document("Пусто")).IsValid);
        }

        [Fact]
        public void NormsModuleGetsTheExchangeFileHostWindowAndHostNameAndIsWaitedFor()
        {
            using (var plugin = new PluginFolder())
            {
                // The script writes each argument on its own line to args.txt beside itself, then
                // sleeps one second so the running flag can be seen before it exits.
                File.WriteAllText(plugin.ExePath, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\nsleep 1\n");
                Process.Start("chmod", $"+x \"{plugin.ExePath}\"").WaitForExit();

                // Run on a worker task because RunWaitExternalApp blocks until the module exits;
                // the flag is polled for up to 5000 ms.
                var run = Task.Run(() => NormsSetter.RunWaitExternalApp(new IntPtr(4242), Path.Combine(plugin.Root, "Data", "PC # user.xml")));
                Assert.True(SpinWait.SpinUntil(NormsSetter.IsRunProcModuleSetNorms, 5000));
                Assert.True(run.Result);
                Assert.False(NormsSetter.IsRunProcModuleSetNorms());
                // The module gets the exchange file's name without its folder, the window handle
                // in decimal (4242) and the host name.
                Assert.Equal(new[] { "PC # user.xml", "4242", "Revit" }, File.ReadAllLines(Path.Combine(plugin.Root, "args.txt")));

                // No module registered: nothing is started.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valbevel\5D Смета"))
                    key.SetValue("Plugin", "");
                // An empty Plugin value means no module is registered, so the call returns false.
                Assert.False(NormsSetter.RunWaitExternalApp(IntPtr.Zero, "x.xml"));
            }
        }
    }
}
