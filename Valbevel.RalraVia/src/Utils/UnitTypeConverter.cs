/*
 * Translates between Revit ForgeTypeId units or specs and the short Cyrillic unit strings used by
 * estimate data, and converts values into one base unit per category. The base units are metres,
 * square metres, cubic metres, tonnes, kg/m, kg/m², kg/m³ and kilowatts. A unit string maps to a
 * unit through ConvertStringToUnitType and to a spec through GetParameterTypeFromUnitString.
 * GetBaseParameterType folds specialised specs such as reinforcement or piping into generic ones,
 * and GetBaseUnitType picks the base unit for the result. The two conversion methods chain these
 * steps, and an empty ForgeTypeId means "no conversion".
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Valbevel.Common;

namespace Valbevel.RalraVia.Utils
{
    public static class UnitTypeConverter
    {
        /// <summary>
        /// Преобразование ForgeTypeId единиц измерения в строку
        /// </summary>
        /// <param name="typeId"></param>
        /// <returns></returns>
        public static string ConvertUnitTypeToString(this ForgeTypeId typeId)
        {
            // A null or empty id gives null. This is distinct from General and Fixed, which give
            // an empty string below.
            if (typeId == null || typeId.Empty())
            {
                return null;
            }

            // Common metric units get fixed strings such as "м2", so Revit's superscript labels
            // never reach the output for them.
            if (typeId == UnitTypeId.Meters)
                return "м";

            if (typeId == UnitTypeId.Millimeters)
                return "мм";

            if (typeId == UnitTypeId.SquareMeters)
                return "м2";

            if (typeId == UnitTypeId.SquareMillimeters)
                return "мм2";

            if (typeId == UnitTypeId.CubicMeters)
                return "м3";

            if (typeId == UnitTypeId.CubicMillimeters)
                return "мм3";

            // Для определенных ед. измерения необходимо получить отображение, существующее в конфигурации
            if (typeId == UnitTypeId.General || typeId == UnitTypeId.Fixed)
                return string.Empty;
            // For any other unit, the first non-empty symbol label is used; if there is none, the
            // full Revit unit label is returned.
            var abbreviation = GetLocalAbbreviation(typeId);
            if (string.IsNullOrEmpty(abbreviation))
                return LabelUtils.GetLabelForUnit(typeId);

            return abbreviation;
        }


        /// <summary>
        /// All measurable specs are read from Revit once, when the class is first initialized, and
        /// kept in a set for membership checks.
        /// </summary>
        public static HashSet<ForgeTypeId> MeasurableSpecs { get; } =
            UnitUtils.GetAllMeasurableSpecs().ToHashSet();


        private static string GetLocalAbbreviation(ForgeTypeId typeId)
        {
            var abbreviation = string.Empty;

            // A unit with no valid symbols gives an empty string, which makes the caller fall back
            // to the full unit label.
            var validSymbols = FormatOptions.GetValidSymbols(typeId);
            if (validSymbols.Count == 0)
                return abbreviation;

            foreach (var unitSymbol in validSymbols)
            {
                if (unitSymbol.Empty())
                    continue;

                // Only the first non-empty symbol is used. Superscript ² and ³ become plain digits
                // and the text is lowercased, so a label like "m²" becomes "m2".
                abbreviation = LabelUtils.GetLabelForSymbol(unitSymbol).Replace("²", "2").Replace("³", "3").ToLower();
                break;
            }

            return abbreviation;
        }

        /// <summary>
        /// The cases match GetParameterTypeFromUnitString, but an unknown string gives
        /// SpecTypeId.Custom here instead of an empty ForgeTypeId.
        /// </summary>
        public static ForgeTypeId GetUnitTypeFromUnitString(string unitString)
        {
            switch (unitString)
            {
                case "cм":
                case "мм":
                case "м":
                    return SpecTypeId.Length;
                case "м2":
                case "см2":
                case "мм2":
                    return SpecTypeId.Area;
                case "м3":
                case "см3":
                case "мм3":
                    return SpecTypeId.Volume;
                case "кг":
                case "т":
                    return SpecTypeId.Mass;
                case "кг/м":
                    return SpecTypeId.MassPerUnitLength;
                case "кг/м2":
                    return SpecTypeId.MassPerUnitArea;
                case "кг/м3":
                    return SpecTypeId.MassDensity;
                case "Вт":
                case "кВт":
                    return SpecTypeId.ElectricalPower;
                default:
                    return SpecTypeId.Custom;
            }
        }

        public static double ConvertUserParameterToBase(double sourceValue, string unit)
        {
            // An unrecognised unit string maps to UnitTypeId.Custom, so the value is returned
            // unchanged.
            var unitType = ConvertStringToUnitType(unit);

            if (unitType.Empty() || unitType == UnitTypeId.Custom)
            {
                return sourceValue;
            }

            // Worked case: 1500 with "мм" gives Millimeters, the Length spec and the base unit
            // Meters, so the result is 1.5. Likewise, 500 with "кг" converts to Tonnes as 0.5.
            var baseUnit = GetBaseUnitType(GetParameterTypeFromUnitString(unit));
            return UnitUtils.Convert(sourceValue, unitType, baseUnit);
        }

        /// <summary>
        /// Any string not listed falls to UnitTypeId.Custom, which ConvertUserParameterToBase
        /// treats as "leave as is".
        /// </summary>
        private static ForgeTypeId ConvertStringToUnitType(string unitString)
        {
            switch (unitString)
            {
                case "м":
                    return UnitTypeId.Meters;
                case "cм":
                    return UnitTypeId.Centimeters;
                case "мм":
                    return UnitTypeId.Millimeters;
                case "м2":
                    return UnitTypeId.SquareMeters;
                case "см2":
                    return UnitTypeId.SquareCentimeters;
                case "мм2":
                    return UnitTypeId.SquareMillimeters;
                case "м3":
                    return UnitTypeId.CubicMeters;
                case "см3":
                    return UnitTypeId.CubicCentimeters;
                case "мм3":
                    return UnitTypeId.CubicMillimeters;
                case "т":
                    return UnitTypeId.Tonnes;
                case "кг":
                    return UnitTypeId.Kilograms;
                case "кг/м":
                    return UnitTypeId.KilogramsPerMeter;
                case "кг/м2":
                    return UnitTypeId.KilogramsPerSquareMeter;
                case "кг/м3":
                    return UnitTypeId.KilogramsPerCubicMeter;
                case "кВт":
                    return UnitTypeId.Kilowatts;
                case "Вт":
                    return UnitTypeId.Watts;
                default:
                    return UnitTypeId.Custom;
            }
        }

        /// <summary>
        /// The value is in Revit internal units, for example feet for length, so 10 becomes 3.048
        /// metres. Specs without a base unit return the value untouched.
        /// </summary>
        public static double ConvertParameterFromInternalUnitsToBase(double val, ForgeTypeId parType)
        {
            var baseUnit = GetBaseUnitType(parType);
            if (baseUnit.Empty()) { return val; }

            return UnitUtils.ConvertFromInternalUnits(val, baseUnit);
        }

        public static ForgeTypeId GetBaseUnitType(ForgeTypeId parType)
        {
            // Specialised specs are folded first, so ReinforcementLength resolves to Length and
            // then to Meters.
            var baseParT = GetBaseParameterType(parType);

            if (baseParT == SpecTypeId.Length) { return UnitTypeId.Meters; }

            if (baseParT == SpecTypeId.Area) { return UnitTypeId.SquareMeters; }

            if (baseParT == SpecTypeId.Volume) { return UnitTypeId.CubicMeters; }

            // The base unit for mass is tonnes, while the per-length, per-area and density bases
            // are in kilograms.
            if (baseParT == SpecTypeId.Mass) { return UnitTypeId.Tonnes; }

            if (baseParT == SpecTypeId.MassPerUnitLength) { return UnitTypeId.KilogramsPerMeter; }

            if (baseParT == SpecTypeId.MassPerUnitArea) { return UnitTypeId.KilogramsPerSquareMeter; }

            if (baseParT == SpecTypeId.MassDensity) { return UnitTypeId.KilogramsPerCubicMeter; }

            if (baseParT == SpecTypeId.ElectricalPower) { return UnitTypeId.Kilowatts; }

            // An empty ForgeTypeId signals that there is no base unit; callers test it with
            // Empty().
            return new ForgeTypeId();
        }

        public static string ConvertSpecTypeIdToString(this ForgeTypeId specTypeId)
        {
            // Null or empty specs give "Invalid". Yes/no and the text-like specs get their own
            // names before the generic category mapping.
            if (specTypeId == null || specTypeId.Empty())
                return "Invalid";

            if (specTypeId == SpecTypeId.Boolean.YesNo)
                return "YesNo";
            if (specTypeId == SpecTypeId.String.Text ||
                specTypeId == SpecTypeId.String.MultilineText ||
                specTypeId == SpecTypeId.String.Url)
                return UnitTypeNames.Text;

            return ConvertSpecTypeIdToTypeString(specTypeId);
        }

        /// <summary>
        /// Collapses many Revit specs into five category names, with "Number" for everything else.
        /// For example, BarDiameter and SectionProperty both count as "Length".
        /// </summary>
        public static string ConvertSpecTypeIdToTypeString(this ForgeTypeId specTypeId)
        {
            // An empty spec gives an empty string rather than "Number".
            if (specTypeId.Empty())
                return string.Empty;
            
            if (specTypeId == SpecTypeId.Length ||
                specTypeId == SpecTypeId.SheetLength ||
                specTypeId == SpecTypeId.DecimalSheetLength ||
                specTypeId == SpecTypeId.PipeDimension ||
                specTypeId == SpecTypeId.PipeSize ||
                specTypeId == SpecTypeId.WireDiameter ||
                specTypeId == SpecTypeId.CableTraySize ||
                specTypeId == SpecTypeId.ConduitSize ||
                specTypeId == SpecTypeId.ReinforcementLength ||
                specTypeId == SpecTypeId.DuctInsulationThickness ||
                specTypeId == SpecTypeId.DuctLiningThickness ||
                specTypeId == SpecTypeId.PipeInsulationThickness ||
                specTypeId == SpecTypeId.BarDiameter ||
                specTypeId == SpecTypeId.CrackWidth ||
                specTypeId == SpecTypeId.Displacement ||
                specTypeId == SpecTypeId.ReinforcementCover ||
                specTypeId == SpecTypeId.ReinforcementSpacing ||
                specTypeId == SpecTypeId.SectionDimension ||
                specTypeId == SpecTypeId.SectionProperty)
                return "Length";
            if (specTypeId == SpecTypeId.Area ||
                specTypeId == SpecTypeId.ReinforcementArea ||
                specTypeId == SpecTypeId.SectionArea)
                return "Area";
            if (specTypeId == SpecTypeId.Volume ||
                specTypeId == SpecTypeId.ReinforcementVolume ||
                specTypeId == SpecTypeId.SectionModulus)
                return "Volume";
            if (specTypeId == SpecTypeId.Mass ||
                specTypeId == SpecTypeId.PipingMass)
                return "Mass";
            if (specTypeId == SpecTypeId.ElectricalPower ||
                specTypeId == SpecTypeId.ApparentPower ||
                specTypeId == SpecTypeId.Wattage)
                return "ElectricalPower";

            // Any spec not matched above, such as mass density, is reported as "Number".
            return "Number";
        }

        public static ForgeTypeId GetBaseParameterType(ForgeTypeId parType)
        {
            // Only the specs listed here are folded into a generic spec; every other spec is
            // returned unchanged.
            if (parType == SpecTypeId.ReinforcementLength) { return SpecTypeId.Length; }

            if (parType == SpecTypeId.ReinforcementArea || parType == SpecTypeId.SectionArea) { return SpecTypeId.Area; }

            if (parType == SpecTypeId.ReinforcementVolume || parType == SpecTypeId.PipingVolume) { return SpecTypeId.Volume; }

            if (parType == SpecTypeId.PipingMass) { return SpecTypeId.Mass; }

            if (parType == SpecTypeId.PipeMassPerUnitLength) { return SpecTypeId.MassPerUnitLength; }

            return parType;
        }

        /// <summary>
        /// An unknown string gives an empty ForgeTypeId, which makes GetBaseUnitType return empty
        /// too.
        /// </summary>
        public static ForgeTypeId GetParameterTypeFromUnitString(string unitString)
        {
            switch (unitString)
            {
                case "cм":
                case "мм":
                case "м":
                    return SpecTypeId.Length;
                case "м2":
                case "см2":
                case "мм2":
                    return SpecTypeId.Area;
                case "м3":
                case "см3":
                case "мм3":
                    return SpecTypeId.Volume;
                case "кг":
                case "т":
                    return SpecTypeId.Mass;
                case "кг/м":
                    return SpecTypeId.MassPerUnitLength;
                case "кг/м2":
                    return SpecTypeId.MassPerUnitArea;
                case "кг/м3":
                    return SpecTypeId.MassDensity;
                case "Вт":
                case "кВт":
                    return SpecTypeId.ElectricalPower;
                default:
                    return new ForgeTypeId();
            }
        }
    }
}
