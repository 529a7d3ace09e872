/*
 * Tests the XML exchange: the header XmlFileCreator writes for a document, the checks
 * XmlNormsLoader makes on a file that comes back, and the export of a schedule through
 * SpecToXmlExporter. The header carries the status, file path, document id and any document
 * settings that are set. The loader accepts a file only when its status is Out and its id and file
 * match the document. The schedule test sets up walls, fields, a hidden grouping field and totals
 * in a transaction before exporting.
 */
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.XmlInterop;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    // Logs (the logger reads the registry) and creates storage schemas, so it runs apart from other tests.
    [Collection("Registry")]
    public class XmlExchangeTests
    {
        /// <summary>
        /// The first two tests use this path for their documents, so FileName in the XML matches
        /// what the loader compares.
        /// </summary>
        private const string PathName = @"C:\Проекты\Дом.rvt";

        // XmlFileCreator is internal to the add-in.
        private static XmlDocument CreateXmlDocument(Document doc)
        {
            // Finds the type by full name in the assembly of XmlNormsLoader and calls its static
            // CreateXmlDocument through reflection.
            return (XmlDocument)typeof(XmlNormsLoader).Assembly.GetType("Valbevel.RalraVia.XmlFileCreator")
                .GetMethod("CreateXmlDocument").Invoke(null, new object[] { doc });
        }

        [Fact]
        public void HeaderCarriesTheDocumentSettingsAndLeavesOutEmptyOnes()
        {
            var doc = new Document("Дом", PathName);
            doc.SetNormBase("ГЭСН-2020");
            doc.SetBaseDate("01.01.2000");
            doc.SetPriceDate("01.04.2024");
            doc.SetLegalName("ООО Заказчик");
            doc.SetSections("<Section Id=\"1\" Name=\"Фундаменты\" />");

            var node = CreateXmlDocument(doc).SelectSingleNode("Document");

            // A newly created file carries Status In.
            Assert.Equal("In", node.Attributes["Status"].Value);
            Assert.Equal(PathName, node.Attributes["FileName"].Value);
            Assert.Equal(doc.GetOrCreateDocumentId(), node.Attributes["Id"].Value);
            Assert.Equal("ГЭСН-2020", node.Attributes["NormBase"].Value);
            Assert.Equal("01.01.2000", node.Attributes["BaseDate"].Value);
            Assert.Equal("01.04.2024", node.Attributes["PriceDate"].Value);
            Assert.Equal("ООО Заказчик", node.Attributes["LegalName"].Value);
            Assert.NotNull(node.SelectSingleNode("Elements"));
            Assert.Equal("Фундаменты", node.SelectSingleNode("Sections/Section").Attributes["Name"].Value);

            // A document with no settings gets no NormBase attribute and no Sections node, while
            // the first document's Sections node comes from the XML text given to SetSections.
            var bare = CreateXmlDocument(new Document("Пусто", PathName)).SelectSingleNode("Document");
            Assert.Null(bare.Attributes["NormBase"]);
            Assert.Null(bare.SelectSingleNode("Sections"));
        }

        [Fact]
        public void IncomingFileMustBeSentBackForTheSameDocumentAndFile()
        {
            var doc = new Document("Дом", PathName);
            var xml = CreateXmlDocument(doc);
            var loader = new XmlNormsLoader();

            // The loader rejects a file still marked In; changing the attribute to Out puts it in
            // the state the loader expects for a file that comes back.
            Assert.False(loader.CheckOutDocumentStatus(xml));
            xml.SelectSingleNode("Document").Attributes["Status"].Value = "Out";
            Assert.True(loader.CheckOutDocumentStatus(xml));
            // The id check returns the id found in the XML through the out parameter, whether or
            // not it matches.
            Assert.True(loader.CheckIfValidIdXmlDocument(doc, xml, out string id));
            Assert.Equal(doc.GetOrCreateDocumentId(), id);
            Assert.True(loader.CheckIfValidXmlDocument(doc, xml));

            // A different document with a different path fails both the id check and the overall
            // check.
            var other = new Document("Склад", @"C:\Проекты\Склад.rvt");
            Assert.False(loader.CheckIfValidIdXmlDocument(other, xml, out id));
            Assert.Equal(doc.GetOrCreateDocumentId(), id);
            Assert.False(loader.CheckIfValidXmlDocument(other, xml));
        }

        [Fact]
        public void ScheduleGivesColumnsAndOneRowPerBodyRow()
        {
            var doc = new Document("Дом", PathName);
            var level1 = doc.AddLevel("Этаж 1", 0);
            // The walls are added out of level order, and С2 is on a level for which no Level
            // element is added; the rows come back grouped by level.
            foreach (var (mark, length, level) in new[] { ("С1", 10.0, "Этаж 1"), ("С2", 5.0, "Этаж 2"), ("С3", 2.5, "Этаж 1") })
            {
                var wall = doc.AddElement<Wall>(BuiltInCategory.OST_Walls, mark);
                wall.AddParameter("Марка", mark);
                wall.AddParameter("Длина", length, SpecTypeId.Length);
                wall.AddParameter("Уровень", level);
            }
            var schedule = doc.AddSchedule("Ведомость стен", BuiltInCategory.OST_Walls);
            // Schedule definitions can only be changed inside a transaction.
            using (var t = new Transaction(doc, "Поля"))
            {
                t.Start();
                var fields = schedule.Definition.GetSchedulableFields();
                schedule.Definition.AddField(fields.First(f => f.GetName(doc) == "Марка"));
                // The Totals display type gives this column Sum=1.
                schedule.Definition.AddField(fields.First(f => f.GetName(doc) == "Длина")).WithDisplayType(ScheduleFieldDisplayType.Totals);
                var levelField = schedule.Definition.AddField(fields.First(f => f.GetName(doc) == "Уровень"));
                // The level field is hidden but still sorts and groups the rows with a header and
                // footer, which shows up as Group, Hidden and Header attributes on its column.
                levelField.IsHidden = true;
                schedule.Definition.SetSortGroupFields(new[] { new ScheduleSortGroupField(levelField.FieldId) { ShowHeader = true, ShowFooter = true } });
                schedule.Definition.ShowHeaders = false;
                t.Commit();
            }
            var xml = new XmlDocument();
            var root = xml.AppendChild(xml.CreateElement("Specifications"));

            SpecToXmlExporter.CreateScheduleSection(schedule, root, doc);

            var spec = root.SelectSingleNode("Specification");
            Assert.Equal("Ведомость стен", spec.Attributes["Name"].Value);
            // The width and the number text are the stand-in's own.
            var columns = spec.SelectNodes("Columns/Column").Cast<XmlNode>()
                .Select(c => string.Join(" ", c.Attributes.Cast<XmlAttribute>().Where(a => a.Name != "Width").Select(a => a.Name + "=" + a.Value))).ToList();
            // Columns are numbered from 1 in field order; the length column gets the unit мм from
            // its length spec, and the text columns get an empty unit.
            Assert.Equal(new[]
            {
                "Number=1 Name=Марка Type=Text Unit=",
                "Number=2 Name=Длина Type=Length Unit=мм Sum=1",
                "Number=3 Name=Уровень Type=Text Unit= Group=1 Hidden=1 Header=1"
            }, columns);
            // Each row's Value joins its cells with ¦; cells 0 and 2 are the mark and the level,
            // so the rows read С1 and С3 on Этаж 1 before С2 on Этаж 2.
            var rows = spec.SelectNodes("Rows/Row").Cast<XmlNode>().Select(r => r.Attributes["Value"].Value.Split('¦')).Select(v => v[0] + " " + v[2]).ToList();
            Assert.Equal(new[] { "С1 Этаж 1", "С3 Этаж 1", "С2 Этаж 2" }, rows);
        }
    }
}
