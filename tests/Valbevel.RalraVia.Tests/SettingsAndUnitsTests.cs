/*
 * Checks three parts of the add-in's support code: the plugin settings XML round trip inside a
 * temporary plugin folder, conversion between unit text and Revit spec and unit ids, and the
 * category extension helpers. The class belongs to the "Registry" collection, so xUnit runs it one
 * at a time with the other tests in that collection.
 */
using System.IO;
using Autodesk.Revit.DB;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Xunit;

namespace Valbevel.RalraVia.Tests
{
    [Collection("Registry")]
    public class SettingsAndUnitsTests
    {
        [Fact]
        public void PluginSettingsAreWrittenToTheDataFolderAndReadBack()
        {
            using (var plugin = new PluginFolder())
            {
                // The Data folder is created before saving because the test expects the settings
                // file to sit inside it.
                Directory.CreateDirectory(Path.Combine(plugin.Root, "Data"));
                XmlSettings.SavePluginSettings(new Settings
                {
                    Interop5dType = NormsInteropType.Interop5dEMK,
                    Db5dType = Database5dType.PostgreSql,
                    Db5dConnectionString = "Server=db;Port=5432;"
                });

                Assert.Equal(Path.Combine(plugin.Root, "Data", "settings_RalraVia.xml"), XmlSettings.GetSettingsFilePath());
                Assert.True(File.Exists(XmlSettings.GetSettingsFilePath()));
                // The three values checked below are the same ones passed to the save above.
                var read = XmlSettings.Settings;
                Assert.Equal(NormsInteropType.Interop5dEMK, read.Interop5dType);
                Assert.Equal(Database5dType.PostgreSql, read.Db5dType);
                Assert.Equal("Server=db;Port=5432;", read.Db5dConnectionString);

                File.Delete(XmlSettings.GetSettingsFilePath());
                // After the file is deleted, LoadPluginSettings still returns an object with the
                // interop type at None, so a missing settings file gives defaults.
                Assert.Equal(NormsInteropType.None, XmlSettings.LoadPluginSettings().Interop5dType);
            }
        }

        /// <summary>
        /// Millimetre text scales to the base length unit, so 1500 becomes 1.5, while a piece count
        /// has no scale and 7 stays 7.
        /// </summary>
        [Theory]
        [InlineData("мм", 1500, 1.5)]
        [InlineData("шт", 7, 7)]
        public void UserUnitTextConvertsToTheBaseUnitOfItsKind(string unit, double value, double expected)
        {
            // The comparison is rounded to 9 decimal places to absorb floating-point error in the
            // division.
            Assert.Equal(expected, UnitTypeConverter.ConvertUserParameterToBase(value, unit), 9);
        }

        [Fact]
        public void UnitTextMapsToSpecAndUnitIdsAndBack()
        {
            // Cubic millimetre text maps to the volume spec while piece-count text maps to Custom,
            // and a volume parameter's base unit is cubic metres whatever unit the text gave.
            Assert.Equal(SpecTypeId.Volume, UnitTypeConverter.GetUnitTypeFromUnitString("мм3"));
            Assert.Equal(SpecTypeId.Custom, UnitTypeConverter.GetUnitTypeFromUnitString("шт"));
            Assert.Equal(UnitTypeId.CubicMeters, UnitTypeConverter.GetBaseUnitType(UnitTypeConverter.GetParameterTypeFromUnitString("мм3")));
            Assert.Equal("м3", UnitTypeConverter.ConvertUnitTypeToString(UnitTypeId.CubicMeters));
            Assert.Equal("мм", UnitTypeConverter.ConvertUnitTypeToString(UnitTypeId.Millimeters));
            // Spec ids become type names by kind, so reinforcement length is reported as plain
            // Length.
            Assert.Equal("Length", UnitTypeConverter.ConvertSpecTypeIdToString(SpecTypeId.ReinforcementLength));
            Assert.Equal("Text", UnitTypeConverter.ConvertSpecTypeIdToString(SpecTypeId.String.Text));
        }

        [Fact]
        public void CategoryMapsToItsBuiltInCategoryAndSubcategoryToInvalid()
        {
            // A subcategory added under walls is not built in, so GetBuiltInCategory gives INVALID
            // for it, and FullName joins the parent and child names with a colon and a space.
            var doc = new Document("Проект");
            var walls = doc.Settings.Categories[BuiltInCategory.OST_Walls];
            var sub = doc.AddSubcategory(walls, "Своя");

            Assert.Equal(BuiltInCategory.OST_Walls, walls.GetBuiltInCategory());
            Assert.Equal(BuiltInCategory.INVALID, sub.GetBuiltInCategory());
            Assert.Equal(walls.Name + ": Своя", sub.FullName());
        }
    }
}
