/*
 * Tests how ExternalApplication shows its warning ribbon panel and its two pulldowns, and checks
 * that every command in the add-in assembly has the ribbon resources it needs. WarningPanel builds
 * the panel by hand and stores it in ExternalApplication's static fields, which UpdateUI then
 * shows or hides based on the document's stored norms and re-export flag. The second test goes
 * through OnStartup, so visibility changes there come from committed transactions and document
 * activation, with no direct UpdateUI call. Commands are found by reflection, and resources are
 * read through the add-in's internal Tools.GetResourceString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    [Collection("Registry")]
    public class StartTests
    {
        /// <summary>
        /// Every reflection lookup in this class goes to this assembly, the one that defines
        /// ExternalApplication.
        /// </summary>
        private static readonly Assembly AddIn = typeof(ExternalApplication).Assembly;

        // Tools and the default resources are internal to the add-in.
        private static string Resource(Type cmd, string key) =>
            (string)AddIn.GetType("Valbevel.RalraVia.Tools").GetMethod("GetResourceString")
                .Invoke(null, new object[] { cmd, AddIn.GetType("Valbevel.RalraVia.Properties.Resources"), key });

        /// <summary>
        /// Each call makes a fresh application and a tab with a random GUID name, so panels from
        /// different calls do not share a tab.
        /// </summary>
        private static RibbonPanel NewPanel(string name)
        {
            var app = new UIControlledApplication(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
            var tab = Guid.NewGuid().ToString("N");
            app.CreateRibbonTab(tab);
            return app.CreateRibbonPanel(tab, name);
        }

        // The warning panel as Tools.BuildUI sets it up (BuildUI needs WPF, which Mono lacks).
        private static (RibbonPanel, PulldownButton, PulldownButton) WarningPanel()
        {
            var panel = NewPanel("Предупреждение");
            // UpdateUI changes the Visible state of these static members, so the tests read
            // visibility from the same objects returned here.
            ExternalApplication.ContextWarningPanel = panel;
            ExternalApplication.ChangeWarningPulldown = (PulldownButton)panel.AddItem(new PulldownButtonData("Change", "Переназначение"));
            ExternalApplication.ReexportWarningPulldown = (PulldownButton)panel.AddItem(new PulldownButtonData("Reexport", "Выгрузка"));
            return (panel, ExternalApplication.ChangeWarningPulldown, ExternalApplication.ReexportWarningPulldown);
        }

        [Fact]
        public void WarningsShowForElementsNeedingNormsOrAddedAndForReExport()
        {
            using (new PluginFolder())
            {
                var (panel, change, reexport) = WarningPanel();
                var app = new ExternalApplication();
                var doc = new Document("Проект");
                var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена");
                // Stores the given norms on the wall in a transaction, refreshes the UI for the
                // document, and returns the visibility of the panel, the change pulldown and the
                // re-export pulldown, in that order.
                bool[] Shown(NormsElement norms)
                {
                    StoredNormsTests.Store(wall, norms);
                    app.UpdateUI(doc);
                    return new[] { panel.Visible, change.Visible, reexport.Visible };
                }

                // Valid norms on an element that is not marked as added need no warning, while an
                // element marked as added through the constructor flag, or one with no norms at
                // all, shows the panel and the change pulldown.
                Assert.Equal(new[] { false, false, false }, Shown(new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } }));
                Assert.Equal(new[] { true, true, false }, Shown(new NormsElement(true) { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } }));
                Assert.Equal(new[] { true, true, false }, Shown(new NormsElement()));

                // The re-export flag is only written once an export date exists, so the date is
                // set first; with the flag on and valid norms, only the re-export pulldown shows
                // beside the panel.
                doc.UpdateElementExportDate();
                doc.SetNeedReExportFlag(true);
                Assert.Equal(new[] { true, false, true }, Shown(new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } }));

                // With no document, every warning is hidden.
                app.UpdateUI(null);
                Assert.False(panel.Visible || change.Visible || reexport.Visible);
            }
        }

        [Fact]
        public void TheStartFollowsCommittedTransactionsAndTheActiveDocumentWithTheWarnings()
        {
            using (new PluginFolder())
            {
                var (panel, change, _) = WarningPanel();
                var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
                var host = new UIControlledApplication(uiApp);
                var app = new ExternalApplication();
                // After OnStartup, the panel follows transactions and document switches; no
                // UpdateUI call appears in this test.
                app.OnStartup(host);
                try
                {
                    var doc = new Document("Проект");
                    uiApp.OpenDocument(doc);
                    var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена");
                    StoredNormsTests.Store(wall, new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } });
                    Assert.False(panel.Visible);

                    Wall copy;
                    // Adding the copy with norms attached in its own committed transaction shows
                    // the panel and the change pulldown, although the same norms on the first wall
                    // showed no warning.
                    using (var t = new Transaction(doc, "Копия"))
                    {
                        t.Start();
                        copy = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Копия");
                        copy.SetEntity(new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } }.CreateExtensibleStorage());
                        t.Commit();
                    }
                    Assert.True(panel.Visible && change.Visible);

                    // Switching to another document hides the panel and switching back shows it
                    // again, so the warnings are worked out for the active document.
                    uiApp.OpenDocument(new Document("Другой проект"));
                    Assert.False(panel.Visible);
                    uiApp.OpenDocument(doc);
                    Assert.True(panel.Visible);

                    // Storing the norms on the copy again through Store clears both warnings.
                    StoredNormsTests.Store(copy, new NormsElement { Norms = new List<NormModel> { StoredNormsTests.Norm(1) } });
                    Assert.False(panel.Visible || change.Visible);
                }
                finally
                {
                    // OnShutdown is in a finally block so it runs even when an assertion fails.
                    app.OnShutdown(host);
                }
            }
        }

        [Fact]
        public void EveryCommandHasTheRibbonResourcesToolsReads()
        {
            Type[] types;
            try
            {
                // GetTypes throws when some types fail to load; the exception's Types array keeps
                // the loaded types and holds nulls for the rest, which is why the filter below
                // uses a null-conditional.
                types = AddIn.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Under Mono the WPF windows do not load; the commands do.
                types = e.Types;
            }

            // Commands are matched by the interface's full name, not by type identity.
            var commands = types.Where(t => t?.GetInterface(typeof(IExternalCommand).FullName) != null).ToList();
            Assert.NotEmpty(commands);
            foreach (var cmd in commands)
            {
                // Each command needs a caption and a panel name, and its tab name must equal
                // NormsTabName so that all commands land on one tab.
                Assert.False(string.IsNullOrEmpty(Resource(cmd, "_Button_caption")), cmd.Name);
                Assert.False(string.IsNullOrEmpty(Resource(cmd, "_Ribbon_panel_name")), cmd.Name);
                Assert.Equal(ExternalApplication.NormsTabName, Resource(cmd, "_Ribbon_tab_name"));
                // Tools resolves the name with Type.GetType from the add-in assembly.
                var availability = AddIn.GetType(Resource(cmd, "_aviability_type"));
                // The availability type named in the resources must exist in the add-in assembly
                // and implement IExternalCommandAvailability; a name that does not resolve gives
                // null and fails the check.
                Assert.True(availability?.GetInterface(typeof(IExternalCommandAvailability).FullName) != null, cmd.Name);
            }
        }
    }
}
