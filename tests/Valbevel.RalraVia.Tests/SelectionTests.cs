/*
 * Tests SelectionModel and the selection view models: which walls count as with, without, added,
 * changed or ignored, filtering by level, isolation in the active view, reading a selection file,
 * and disabled categories. Each test gets a new class instance, so each has its own plug-in
 * folder, document with an active floor plan, and opened UI document. SettingsHolder keeps
 * settings in static fields, so they are cleared before and after each test to make the next read
 * come from that test's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.ComandAvailabilities;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.ViewModels;
using Xunit;
using static Valbevel.RalraVia.Tests.StoredNormsTests;
using CommonNorms = Valbevel.Common5d.Norms;

namespace Valbevel.RalraVia.Tests
{
    /// <summary>
    /// The selection jobs read the plug-in's settings (disabled categories, MEP systems) from the
    /// registry's data folder, so each test has its own plug-in folder and starts with unread settings.
    /// </summary>
    [Collection("Registry")]
    public sealed class SelectionTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the registry already points at this
        /// folder when settings are first read.
        /// </summary>
        private readonly PluginFolder _plugin = new PluginFolder();
        private readonly Document _doc = new Document("Проект");
        private readonly UIApplication _uiApp = new UIApplication(new Application());
        private readonly UIDocument _uiDoc;

        public SelectionTests()
        {
            ForgetSettings();
            // An active view is needed by the isolation test, which collects the walls visible in
            // it.
            _doc.SetActiveView(_doc.AddView("План 1", ViewType.FloorPlan));
            _uiDoc = _uiApp.OpenDocument(_doc);
        }

        public void Dispose()
        {
            // Settings are cleared before the folder is deleted so no cached value outlives it.
            ForgetSettings();
            _plugin.Dispose();
        }

        private static void ForgetSettings()
        {
            SettingsHolder.DisabledCategories = null;
            SettingsHolder.LinkedSystemsSettings = null;
            SettingsHolder.EnabledNonPhysicalCategories = null;
        }

        private Wall Wall(string name, NormsElement norms = null)
        {
            var wall = _doc.AddElement<Wall>(BuiltInCategory.OST_Walls, name);
            if (norms != null)
            {
                Store(wall, norms);
            }
            return wall;
        }

        private static NormsElement WithNorms() => new NormsElement { Norms = new List<NormModel> { Norm(1) } };

        /// <summary>
        /// Stored as an ignored element while still holding a norm, so these tests show the ignored
        /// mark outweighs the norms.
        /// </summary>
        private static NormsElement Ignored()
        {
            var norms = WithNorms();
            norms.SetAsIgnoredElement();
            return norms;
        }

        /// <summary>
        /// Sorts the ids so each comparison ignores the order in which elements are returned.
        /// </summary>
        private static long[] Ids(IEnumerable<ElementId> ids) => ids.Select(id => id.Value).OrderBy(v => v).ToArray();

        private static long[] Ids(params Element[] elements) => Ids(elements.Select(e => e.Id));

        [Fact]
        public void WithAndWithoutNormsSplitThePhysicalElementsAndSelectThem()
        {
            var withNorms = Wall("С нормами", WithNorms());
            var without = Wall("Без норм");
            // An entity with no norms counts as without norms; the ignored wall is in neither list
            // and the text note is not a physical element.
            var emptyEntity = Wall("Пустая запись", new NormsElement());
            Wall("Исключена", Ignored());
            _doc.AddElement(BuiltInCategory.OST_TextNotes, "Примечание");

            // Besides returning the ids, SelectElementsNorms selects them, as the next check
            // confirms.
            Assert.Equal(Ids(withNorms), Ids(SelectionModel.SelectElementsNorms(_uiDoc, true)));
            Assert.Equal(Ids(withNorms), Ids(_uiDoc.Selection.GetElementIds()));
            Assert.Equal(Ids(without, emptyEntity), Ids(SelectionModel.SelectElementsNorms(_uiDoc, false)));
            Assert.True(new HaveNorms().IsCommandAvailable(_uiApp, null));
            Assert.True(new NotHaveNorms().IsCommandAvailable(_uiApp, null));

            // With linked files exported, an unloaded link with norms for its elements counts as lacking norms.
            var unloaded = _doc.AddLink(null, "Выгруженная связь");
            var linkNorms = WithNorms();
            linkNorms.SaveNormsElementProxy(new List<NormsElementProxy> { new NormsElementProxy(new CommonNorms.Element { Id = unloaded.UniqueId + "#стена" }) });
            Store(unloaded, linkNorms);
            // SettingsHolder is static, so the flag is reset in finally to keep it from reaching
            // later tests.
            SettingsHolder.UploadLinkedFiles = true;
            try
            {
                Assert.Equal(Ids(without, emptyEntity, unloaded), Ids(SelectionModel.SelectElementsNorms(_uiDoc, false)));
            }
            finally
            {
                SettingsHolder.UploadLinkedFiles = false;
            }
        }

        [Fact]
        public void UpdaterMarksCopiesAsAddedAndChangedElementsForReset()
        {
            var updater = new NormsUpdater(new AddInId(Guid.NewGuid()));
            // The updater must be registered before the transactions so it sees their changes; it
            // is unregistered in finally for the same reason.
            updater.Register();
            try
            {
                var wall = Wall("Стена", WithNorms());
                wall.AddParameter("Высота", 3.0);
                Wall("Без изменений", WithNorms());
                Assert.False(new HaveAddedNorms().IsCommandAvailable(_uiApp, null));
                Assert.False(new HaveChangedNorms().IsCommandAvailable(_uiApp, null));

                Wall copy;
                using (var t = new Transaction(_doc, "Изменения"))
                {
                    t.Start();
                    // Changing a parameter of a wall that has norms marks it as changed; the copy
                    // gets two norms and the same parameter and is expected to count as added.
                    wall.LookupParameter("Высота").Set(4.0);
                    copy = _doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Копия");
                    copy.SetEntity(new NormsElement { Norms = new List<NormModel> { Norm(1), Norm(2) } }.CreateExtensibleStorage());
                    copy.AddParameter("Высота", 3.0);
                    t.Commit();
                }

                Assert.Equal(Ids(copy), Ids(SelectionModel.SelectAddedElementIds(_uiDoc)));
                // The wall whose parameter changed needs its norms reset, and this call also
                // selects it.
                Assert.Equal(Ids(wall), Ids(SelectionModel.SelectNeededToResetNormsElementIds(_uiDoc)));
                Assert.Equal(Ids(wall), Ids(_uiDoc.Selection.GetElementIds()));
                Assert.Equal(Ids(wall), Ids(SelectionModel.GetChangedElementIds(_doc)));
                Assert.True(new HaveAddedNorms().IsCommandAvailable(_uiApp, null));
                Assert.True(new HaveChangedNorms().IsCommandAvailable(_uiApp, null));

                // An edited copy with two norms stays added.
                using (var t = new Transaction(_doc, "Изменение копии"))
                {
                    t.Start();
                    // Editing the added copy in a later transaction is expected to keep it among
                    // the added elements.
                    copy.LookupParameter("Высота").Set(4.0);
                    t.Commit();
                }
                Assert.Equal(Ids(copy), Ids(SelectionModel.SelectAddedElementIds(_uiDoc)));
            }
            finally
            {
                updater.Unregister();
            }
        }

        [Fact]
        public void ExcludedElementsAreSelectedAndAModelWithoutPhysicalElementsGivesNone()
        {
            _doc.AddElement(BuiltInCategory.OST_TextNotes, "Примечание");
            Assert.Empty(SelectionModel.SelectIgnoredElements(_uiDoc));

            var ignored = Wall("Исключена", Ignored());
            Wall("С нормами", WithNorms());
            Assert.Equal(Ids(ignored), Ids(SelectionModel.SelectIgnoredElements(_uiDoc)));
            Assert.Equal(Ids(ignored), Ids(_uiDoc.Selection.GetElementIds()));
        }

        [Fact]
        public void FiltersNarrowBySelectionModeAndLevelThenIsolateAndClear()
        {
            var first = _doc.AddLevel("Этаж 1", 0);
            var second = _doc.AddLevel("Этаж 2", 10);
            var onFirst = Wall("Стена 1");
            onFirst.SetLevel(first);
            Wall("Стена 2").SetLevel(second);
            var byParameter = Wall("Стена по параметру");
            // This wall has no level of its own; its level comes from the parameter holding the
            // first level's id, and it is expected under "Этаж 1".
            byParameter.AddParameter("Базовая зависимость", first.Id);
            var withNorms = Wall("С нормами", WithNorms());
            withNorms.SetLevel(first);

            var viewModel = new FilterSelectionWindowViewModel(_uiDoc);
            viewModel.FilterCollection.Single(f => f.Name == "Уровень").SelectedValue = "Этаж 1";
            // The default mode leaves out the wall with norms; SelectAll adds it.
            Assert.Equal(Ids(onFirst, byParameter), Ids(viewModel.ElementIds));
            viewModel.SelectedSelectionMode = SelectionMode.SelectAll;
            Assert.Equal(Ids(onFirst, byParameter, withNorms), Ids(viewModel.ElementIds));

            SelectionModel.SetIsolateElements(_doc, viewModel.ElementIds);
            Assert.True(SelectionModel.IsIsolationMode(_doc));
            // Collecting with the active view's id returns only the walls the isolation left
            // visible.
            var shown = new FilteredElementCollector(_doc, _doc.ActiveView.Id).OfClass(typeof(Wall)).ToElementIds();
            Assert.Equal(Ids(viewModel.ElementIds), Ids(shown));

            // Clearing ends the isolation and empties the selection.
            SelectionModel.SelectElementsClear(_uiDoc);
            Assert.False(SelectionModel.IsIsolationMode(_doc));
            Assert.Empty(_uiDoc.Selection.GetElementIds());
        }

        [Fact]
        public void SelectionFileLinesGiveHostAndLinkedReferences()
        {
            var linkDoc = new Document("Связь");
            var linked = linkDoc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена связи");
            var link = _doc.AddLink(linkDoc, "Связь");
            var unloaded = _doc.AddLink(null, "Выгруженная связь");
            var wall = Wall("Стена");
            var path = Path.Combine(_plugin.Root, "5DSmetaElements.lst");
            // Lines are joined with "\r": an unloaded link with a linked element, a host wall, a
            // loaded link with its linked element, an unknown id, an empty line and a blank line.
            File.WriteAllText(path, string.Join("\r", unloaded.UniqueId + "#" + linked.UniqueId, wall.UniqueId, link.UniqueId + "#" + linked.UniqueId, "чужой-элемент", "", "  "));

            var method = typeof(SelectionModel).Assembly.GetType("Valbevel.RalraVia.Utils.SelectionUtils").GetMethod("GetReferencesFromFile");
            // The method is reached through reflection on the assembly; after Invoke, the third
            // and fourth slots of args hold its out results.
            var args = new object[] { path, _doc, null, null };
            var references = (List<Reference>)method.Invoke(null, args);
            var linkedReference = Assert.Single((List<Reference>)args[2]);

            // The references are the host wall and the loaded link's instance; the linked
            // reference names the link as its element and the linked wall as its linked element.
            Assert.Equal(Ids(wall, link), Ids(references.Select(r => r.ElementId)));
            // The id list also keeps the unloaded link, while the unknown id and empty lines give
            // nothing.
            Assert.Equal(Ids(unloaded, wall, link), Ids((List<ElementId>)args[3]));
            Assert.Equal(link.Id, linkedReference.ElementId);
            Assert.Equal(linked.Id, linkedReference.LinkedElementId);
        }

        [Fact]
        public void PhysicalElementsLeaveOutCategoriesDisabledInTheSettingsFile()
        {
            Directory.CreateDirectory(Path.Combine(_plugin.Root, "Data"));
            var doors = _doc.AddCategory((BuiltInCategory)(-2000023), "Двери");
            var door = _doc.AddElement<FamilyInstance>((BuiltInCategory)doors.Id.Value, "Дверь");
            var wall = Wall("Стена");
            var note = _doc.AddElement(BuiltInCategory.OST_TextNotes, "Примечание");
            // Saves settings with the walls entry and the text-note category in the list passed
            // last; the two caches are then cleared so the next call reads this file.
            SettingsHolder.SaveSettings(new Dictionary<BuiltInCategory, string> { [BuiltInCategory.OST_Walls] = "Стены" },
                SettingsHolder.LinkedSystemsSettings, false, false, new List<BuiltInCategory> { BuiltInCategory.OST_TextNotes });
            SettingsHolder.DisabledCategories = null;
            SettingsHolder.EnabledNonPhysicalCategories = null;

            // By default the wall is left out and the note is kept; with the flag set, the wall is
            // back and the note is left out.
            Assert.Equal(Ids(door, note), Ids(SelectionModel.SelectAllPhysicalElementIds(_doc)));
            Assert.Equal(Ids(door, wall), Ids(SelectionModel.SelectAllPhysicalElementIds(_doc, true)));
            // An enabled non-physical category is taken from the selection only.
            _uiDoc.Selection.SetElementIds(new List<ElementId> { door.Id });
            Assert.Equal(Ids(door), Ids(SelectionModel.GetExistSelectionElementIds(_uiDoc)));
        }
    }
}
