/*
 * Tests NormsElement, the norms data kept on a Revit element through extensible storage, together
 * with the project values kept on the document. Norm builds a fully filled NormModel, and Store
 * writes a NormsElement to an element inside a transaction; both are internal so StartTests can
 * reuse them. The tests cover the round trip and equality, the ignored-element rule, the flags
 * that decide whether norms must be reset, and the document id, re-export flag and norms version.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    public class StoredNormsTests
    {
        /// <summary>
        /// The code text is built from the number, so norms with different numbers differ; layerId
        /// defaults to -1, which matches no layer used in these tests, and formula defaults to 1.
        /// </summary>
        internal static NormModel Norm(int number, string formula = "1", int layerId = -1)
        {
            return new NormModel
            {
                Code = "ГЭСН08-02-001-0" + number, Name = "Кладка стен", Number = number, LayerId = layerId,
                NormType = "Строительные работы", NormUnit = "м3", Formula = formula, Value = 12.5, Price = 100,
                Costs = new CostInfo { Direct = 10, Salary = 2, Material = 8 },
                Resources = new List<NormResource> { new NormResource { Code = "1.1", BaseCode = "1.1", Name = "Кирпич", ResourceUnit = "шт", ResourceNorm = "400", FNorm = 5000 } },
                Corrections = new List<NormCorrection> { new NormCorrection(1.15) { Code = "ТЧ-1" } }
            };
        }

        internal static void Store(Element element, NormsElement norms)
        {
            // In StartTests, the UI follows the change once this transaction is committed.
            using (var t = new Transaction(element.Document, "Нормы"))
            {
                t.Start();
                element.SetEntity(norms.CreateExtensibleStorage());
                t.Commit();
            }
        }

        [Fact]
        public void NormsWithLayersAndParametersAreStoredOnTheElementAndReadBackEqual()
        {
            var doc = new Document("Проект");
            var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена");
            // The norms are given as 2 then 1, yet the copy read back lists them as 1 then 2 and
            // still equals the original.
            var norms = new NormsElement
            {
                Norms = new List<NormModel> { Norm(2), Norm(1, layerId: 0) },
                Params = new List<NormsParameter> { new NormsParameter { Name = "Высота", Value = 3, NormUnit = "шт" } },
                StringParams = new List<NormsStringParameter> { new NormsStringParameter { Name = "Марка", Value = "М150" } },
                Layers = new List<NormsElementLayer> { new NormsElementLayer { LayerId = 0, MaterialName = "Кирпич", Params = new List<NormsParameter>() } },
                EstimateNo = "12-1",
                Colors = 3
            };

            Store(wall, norms);
            var read = wall.GetNormsElement();

            Assert.Equal(norms, read);
            Assert.Equal(new[] { 1, 2 }, new[] { read.Norms[0].Number, read.Norms[1].Number });
            // Norms[1] is Norm(2) after the reordering; its costs, the resource's FNorm and the
            // correction all survive the round trip, with the value passed to the NormCorrection
            // constructor coming back as Salary.
            var norm = read.Norms[1];
            Assert.Equal(10, norm.Costs.Direct);
            Assert.Equal(5000, norm.Resources[0].FNorm);
            Assert.Equal(1.15, norm.Corrections[0].Salary);
            Assert.Equal("ТЧ-1", norm.Corrections[0].Code);
            Assert.Equal(3, read.Colors);
            // An element that was never given norms reads back as null, not as an empty
            // NormsElement.
            Assert.Null(doc.AddElement(BuiltInCategory.OST_Walls, "Без норм").GetNormsElement());
            // The same norms in other numbers are not equal.
            Assert.NotEqual(new NormsElement { Norms = new List<NormModel> { Norm(1), Norm(1), Norm(2) } },
                new NormsElement { Norms = new List<NormModel> { Norm(1), Norm(2), Norm(2) } });
        }

        [Fact]
        public void IgnoredElementKeepsLayerNormsAndIsReadBackIgnored()
        {
            var doc = new Document("Проект");
            var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена");
            var norms = new NormsElement
            {
                Norms = new List<NormModel> { Norm(1), Norm(2, layerId: 0) },
                Layers = new List<NormsElementLayer> { new NormsElementLayer { LayerId = 0, MaterialName = "Кирпич" } }
            };

            // While a layer is still defined, SetAsIgnoredElement changes neither the norms nor
            // the flag.
            norms.SetAsIgnoredElement();
            Assert.Equal(2, norms.Norms.Count);
            Assert.False(norms.IsIgnored);

            // Only after the layers are cleared does the call mark the element as ignored; its
            // norms remain, so the stored copy is both ignored and has norms.
            norms.Layers = null;
            norms.SetAsIgnoredElement();
            Store(wall, norms);

            var read = wall.GetNormsElement();
            Assert.True(read.IsIgnored);
            Assert.True(read.HasNorms);
        }

        [Fact]
        public void StatusRulesFollowTheStoredFlags()
        {
            // An element with no norms needs a reset unless it was created as added.
            var empty = new NormsElement();
            Assert.True(empty.NeedToResetNorms);
            Assert.False(new NormsElement(isAdded: true).NeedToResetNorms);

            var valid = new NormsElement { Norms = new List<NormModel> { Norm(1) } };
            Assert.False(valid.NeedToResetNorms);

            // Any norm with ErrorInfo text counts as invalid and forces a reset.
            valid.Norms[0].ErrorInfo = "Деление на ноль";
            Assert.True(valid.HaveInvalidNorms);
            Assert.True(valid.NeedToResetNorms);

            // IsUpdated forces a reset and writes the element-changed message into the resource's
            // ErrorInfo.
            var updated = new NormsElement { Norms = new List<NormModel> { Norm(1) }, IsUpdated = true };
            Assert.True(updated.NeedToResetNorms);
            Assert.Equal("Элемент, к которому привязаны сметные нормы был изменён", updated.Norms[0].Resources[0].ErrorInfo);

            // A changed user parameter forces new norms only when a formula refers to it.
            var withParam = new NormsElement
            {
                Norms = new List<NormModel> { Norm(1, "{Высота}*2") },
                Params = new List<NormsParameter> { new NormsParameter { Name = "Ширина", IsChanged = true } }
            };
            // Only Ширина is changed while the formula refers to {Высота}, so no change counts
            // until a changed Высота parameter is added.
            Assert.False(withParam.HaveChangedParams);
            withParam.Params.Add(new NormsParameter { Name = "Высота", IsChanged = true });
            Assert.True(withParam.HaveChangedParams);
            Assert.Contains(withParam, new HashSet<NormsElement> { withParam });
            var layerParamOnly = new NormsElement
            {
                Norms = new List<NormModel> { Norm(1) },
                Layers = new List<NormsElementLayer> { new NormsElementLayer { LayerId = 0, Params = new List<NormsParameter> { new NormsParameter { Name = "Толщина", IsChanged = true } } } }
            };
            // A changed parameter inside a layer does not force a reset here, and neither does an
            // element that carries only sub-element norms XML.
            Assert.False(layerParamOnly.NeedToResetNorms);
            Assert.False(new NormsElement { SubElementsNorms = new List<string> { "<Elements />" } }.NeedToResetNorms);

            // Once IsExported is set, IsChanged reads false even though it was assigned true.
            var exported = new NormsElement { IsChanged = true, IsExported = true };
            Assert.False(exported.IsChanged);
            // A formula holding a braced reference with the ¦ separator makes HasSpecNorms true.
            Assert.True(new NormsElement { Norms = new List<NormModel> { Norm(1, "{Объём¦1}") } }.HasSpecNorms);
        }

        [Fact]
        public void ProjectSettingsAreKeptOnTheDataStorage()
        {
            var doc = new Document("Проект");
            // The document id is 22 characters long and comes back unchanged on a second call, so
            // it is created once and then reused.
            var id = doc.GetOrCreateDocumentId();
            Assert.Equal(22, id.Length);
            Assert.Equal(id, doc.GetOrCreateDocumentId());

            // The re-export flag is not written before the first export.
            doc.SetNeedReExportFlag(true);
            Assert.False(doc.IsNeedReExport());
            // Once an export date is recorded, setting the flag takes effect.
            doc.UpdateElementExportDate();
            doc.SetNeedReExportFlag(true);
            Assert.True(doc.IsNeedReExport());

            // The norms version is kept also when it is set before any settings version.
            doc.SetNormsVersion(3);
            doc.SetNormsVersion(4);
            // The value set last is the one read back.
            Assert.Equal(4, doc.GetNormsVersion());
        }
    }
}
