/*
 * Tests the norms panel's view model by passing its Update method stored norms of host elements,
 * norm proxies read from a linked model, or several elements at once, then reading the
 * description, estimate number, element norms and layer norms it exposes. Each test runs inside a
 * PluginFolder because the view model's constructor reads the registry, and the class shares the
 * "Registry" collection with the other registry tests so none of them run at the same time. Stored
 * norms are written with StoredNormsTests.Store and StoredNormsTests.Norm. The last test connects
 * ExternalApplication's selection handler to an in-memory UI application, so a change of selection
 * reaches the panel as it does in the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.ViewModels;
using Xunit;
using CommonNorms = Valbevel.Common5d.Norms;

namespace Valbevel.RalraVia.Tests
{
    /// <summary>
    /// The norms panel's view model; its constructor reads the autonomous mode from the registry.
    /// </summary>
    [Collection("Registry")]
    public class NormsPanelTests
    {
        /// <summary>
        /// Joins every property as Name=Value with "; " in the order the view model lists them, so
        /// one string assertion checks both which properties are shown and their order.
        /// </summary>
        private static string Props(NormViewModel norm)
        {
            return string.Join("; ", norm.NormProperties.Select(p => p.Name + "=" + p.Value));
        }

        [Fact]
        public void StoredNormsOfOneElementAreShownForTheElementAndForEachLayerNotIgnored()
        {
            // The folder and registry value are restored when the using block ends, even if an
            // assertion fails.
            using (new PluginFolder())
            {
                var doc = new Document("Проект");
                var type = doc.AddElementType<HostObjAttributes>(BuiltInCategory.OST_Walls, "Стена 250");
                // The thickness is given in feet, Revit's internal length unit: 250 / 304.8 is 250
                // mm, which the layer description at the check below shows as "250 мм".
                type.AddLayer(250 / 304.8, MaterialFunctionAssignment.Structure, doc.AddMaterial("Кирпич"));
                type.AddLayer(0.1, MaterialFunctionAssignment.Insulation, doc.AddMaterial("Вата"));
                var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена", type);
                // The ignored-element marker is tied to layer 1 (the insulation), so only layer 0
                // is expected among the layer norms while layer 1 is left out.
                var ignored = NormModel.CreateIgnoredElementNorm();
                ignored.LayerId = 1;
                StoredNormsTests.Store(wall, new NormsElement
                {
                    ParentElementId = wall.UniqueId,
                    Norms = new List<NormModel> { StoredNormsTests.Norm(1), StoredNormsTests.Norm(2, layerId: 0), ignored },
                    Params = new List<NormsParameter> { new NormsParameter { Name = "Высота", Value = 3, NormUnit = "м" } },
                    Layers = new List<NormsElementLayer>
                    {
                        new NormsElementLayer { LayerId = 0, MaterialName = "Кирпич", Params = new List<NormsParameter> { new NormsParameter { Name = "Толщина", Value = 0.25, NormUnit = "м" } } },
                        new NormsElementLayer { LayerId = 1, MaterialName = "Вата", Params = new List<NormsParameter>() }
                    }
                });

                var vm = new NormsPanelViewModel();
                // The document is passed so the view model can look up the wall type's layers when
                // it builds each layer's description.
                vm.Update(new ObservableCollection<NormsElement> { wall.GetNormsElement() }, null, doc);

                Assert.Equal("Выбран 1 элемент с нормами", vm.ElementDescription);
                var norm = Assert.Single(vm.ElementNorms.Norms);
                Assert.Equal("ГЭСН08-02-001-01 Кладка стен", norm.FullName);
                // Norm(1) has no layer, so it is an element norm; the expected string fixes the
                // order: part, formula, volume with unit, then resource lines.
                Assert.Equal("Часть=Строительные работы; Формула=1; Объём работ=12.5 м3; 1.1 Кирпич=400 шт", Props(norm));
                Assert.Equal("Высота=3", string.Join("; ", vm.ElementNorms.Params.Select(p => p.Name + "=" + p.Value)));
                var layer = Assert.Single(vm.LayersNorms);
                Assert.Equal("Структура: Кирпич: 250 мм", layer.ElementInfo);
                Assert.Equal("ГЭСН08-02-001-02 Кладка стен", Assert.Single(layer.Norms).FullName);
                Assert.Equal("Толщина", Assert.Single(layer.Params).Name);
                Assert.True(vm.HaveElementNorms && vm.HaveLayerNorms);

                // A layer the wall type no longer has is shown without its structure.
                vm.Update(new ObservableCollection<NormsElement> { new NormsElement
                {
                    // Layer 5 is not among the wall type's layers 0 and 1, so no structure text
                    // can be built for it and ElementInfo stays empty.
                    ParentElementId = wall.UniqueId,
                    Norms = new List<NormModel> { StoredNormsTests.Norm(3, layerId: 5) },
                    Params = new List<NormsParameter>(),
                    Layers = new List<NormsElementLayer> { new NormsElementLayer { LayerId = 5, MaterialName = "Гипс", Params = new List<NormsParameter>() } }
                } }, null, doc);
                Assert.Equal("", Assert.Single(vm.LayersNorms).ElementInfo);
            }
        }

        [Fact]
        public void ProxyNormsAreSplitByLayerAndTheEstimateNumberIsLeftOutOfTheParameters()
        {
            using (new PluginFolder())
            {
                // The "Смета №" parameter becomes the panel's EstimateNo and is expected to be
                // absent from the element parameters at the check below, as is the "Структура"
                // parameter that only carries the layers.
                var estimateNo = new CommonNorms.Parameter { Name = "Смета №", Type = "Text", Value = "7", User = "1" };
                var proxy = new NormsElementProxy(new CommonNorms.Element
                {
                    Id = "link#wall",
                    Parameters = new List<CommonNorms.Parameter>
                    {
                        estimateNo,
                        new CommonNorms.Parameter { Name = "Высота", Value = "3", Unit = "м", User = "1" },
                        new CommonNorms.Parameter
                        {
                            Name = "Структура", Type = "Структура",
                            Layers = new List<CommonNorms.Layer> { new CommonNorms.Layer { LayerId = "0", Function = "Структура", MaterialName = "Кирпич" } }
                        }
                    },
                    Norms = new List<CommonNorms.Norm>
                    {
                        new CommonNorms.Norm { Code = "ГЭСН01", Name = "Стена", NormType = "Строительные работы", Formula = "1", Volume = "2", Unit = "м3" },
                        new CommonNorms.Norm { Code = "ГЭСН02", Name = "Кладка", LayerId = "0", Volume = "1", Unit = "м3" }
                    }
                });

                var vm = new NormsPanelViewModel();
                // With no stored elements and no document, the layer description comes from the
                // proxy's structure parameter alone, so it has function and material but no
                // thickness.
                vm.Update(null, new List<NormsElementProxy> { proxy }, null);

                Assert.Equal("7", vm.EstimateNo);
                var norm = Assert.Single(vm.ElementNorms.Norms);
                // The norm with no LayerId is an element norm; with no resources only part,
                // formula and volume appear.
                Assert.Equal("Часть=Строительные работы; Формула=1; Объём работ=2 м3", Props(norm));
                Assert.Equal("Высота", Assert.Single(vm.ElementNorms.Params).Name);
                var layer = Assert.Single(vm.LayersNorms);
                Assert.Equal("Структура: Кирпич", layer.ElementInfo);
                // The norm with LayerId "0" belongs to the layer whose LayerId is "0" in the
                // structure parameter.
                Assert.Equal("ГЭСН02 Кладка", Assert.Single(layer.Norms).FullName);
            }
        }

        [Fact]
        public void SeveralElementsShowTheirCountAndTheEstimateNumberOnlyWhenAllNumbersAgree()
        {
            using (new PluginFolder())
            {
                var vm = new NormsPanelViewModel();
                // Builds an element that has one norm and the given estimate number; no document
                // is needed because nothing here reads layers.
                NormsElement Element(string estimateNo) => new NormsElement { EstimateNo = estimateNo, Norms = new List<NormModel> { StoredNormsTests.Norm(1) } };

                // Numbers "12", "12" and "" still give "12", so an empty number does not count as
                // a disagreement; with these three elements HaveNorms is false.
                vm.Update(new ObservableCollection<NormsElement> { Element("12"), Element("12"), Element("") }, null, null);
                Assert.Equal("Выбрано элементов с нормами: 3", vm.ElementDescription);
                Assert.Equal("12", vm.EstimateNo);
                Assert.False(vm.HaveNorms);

                // "12" against "13" disagree, so no estimate number is shown.
                vm.Update(new ObservableCollection<NormsElement> { Element("12"), Element("13") }, null, null);
                Assert.Equal("", vm.EstimateNo);

                // Empty collections of both kinds give the description for no elements with norms.
                vm.Update(new ObservableCollection<NormsElement>(), new List<NormsElementProxy>(), null);
                Assert.Equal("Не выбрано элементов с нормами", vm.ElementDescription);

                // Two elements picked in a linked model count through the link instance's proxies.
                var doc = new Document("Проект");
                var linkDoc = new Document("Связь");
                var walls = new[] { linkDoc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена 1"), linkDoc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена 2") };
                var link = doc.AddLink(linkDoc, "Связь");
                var linkNorms = new NormsElement();
                // Each proxy id is the link instance's UniqueId, "#", then the linked wall's
                // UniqueId; the proxies are stored on the link instance, not on the linked walls.
                linkNorms.SaveNormsElementProxy(walls.Select(w => new NormsElementProxy(new CommonNorms.Element { Id = link.UniqueId + "#" + w.UniqueId })).ToList());
                StoredNormsTests.Store(link, linkNorms);
                var uiApp = new UIApplication(new Application());
                var app = new ExternalApplication();
                // Puts this test's view model into the application's private field so that the
                // selection handler updates it.
                typeof(ExternalApplication).GetField("_normsPanelViewModel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, vm);
                // Binds the private OnSelectionChanged instance method of this application to the
                // event, as the add-in's startup would subscribe it.
                new UIControlledApplication(uiApp).SelectionChanged += (EventHandler<SelectionChangedEventArgs>)Delegate.CreateDelegate(
                    typeof(EventHandler<SelectionChangedEventArgs>), app, "OnSelectionChanged");
                // SetReferences stores the references and raises SelectionChanged; GetElementIds
                // would give the link instance only once, yet the panel counts 2 because each
                // linked reference is matched to its own proxy.
                uiApp.OpenDocument(doc).Selection.SetReferences(walls.Select(w => new Reference(w).CreateLinkReference(link)).ToList());
                Assert.Equal("Выбрано элементов с нормами: 2", vm.ElementDescription);
            }
        }
    }
}
