// Stand-in for the host's API (in-memory): type ids of units, specs, symbols and groups,
// unit conversion and display formatting.
//
// Internal units of this stand-in: length in feet, area in square feet, volume in cubic feet,
// mass in kilograms, power in watts; the mass-per-length/area/volume units follow from those.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A versioned type id string; an empty id means "none". Compared by its string.
    /// </summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId()
            : this(string.Empty)
        {
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Empty()
        {
            return TypeId.Length == 0;
        }

        public bool Equals(ForgeTypeId other)
        {
            return !(other is null) && string.Equals(TypeId, other.TypeId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ForgeTypeId);
        }

        public override int GetHashCode()
        {
            return TypeId.GetHashCode();
        }

        public override string ToString()
        {
            return TypeId;
        }

        public static bool operator ==(ForgeTypeId left, ForgeTypeId right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ForgeTypeId left, ForgeTypeId right)
        {
            return !(left == right);
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = Unit("meters");
        public static ForgeTypeId Centimeters { get; } = Unit("centimeters");
        public static ForgeTypeId Millimeters { get; } = Unit("millimeters");
        public static ForgeTypeId SquareMeters { get; } = Unit("squareMeters");
        public static ForgeTypeId SquareCentimeters { get; } = Unit("squareCentimeters");
        public static ForgeTypeId SquareMillimeters { get; } = Unit("squareMillimeters");
        public static ForgeTypeId CubicMeters { get; } = Unit("cubicMeters");
        public static ForgeTypeId CubicCentimeters { get; } = Unit("cubicCentimeters");
        public static ForgeTypeId CubicMillimeters { get; } = Unit("cubicMillimeters");
        public static ForgeTypeId Kilograms { get; } = Unit("kilograms");
        public static ForgeTypeId Tonnes { get; } = Unit("tonnes");
        public static ForgeTypeId KilogramsPerMeter { get; } = Unit("kilogramsPerMeter");
        public static ForgeTypeId KilogramsPerSquareMeter { get; } = Unit("kilogramsPerSquareMeter");
        public static ForgeTypeId KilogramsPerCubicMeter { get; } = Unit("kilogramsPerCubicMeter");
        public static ForgeTypeId Watts { get; } = Unit("watts");
        public static ForgeTypeId Kilowatts { get; } = Unit("kilowatts");
        public static ForgeTypeId General { get; } = Unit("general");
        public static ForgeTypeId Fixed { get; } = Unit("fixed");
        public static ForgeTypeId Custom { get; } = Unit("custom");

        private static ForgeTypeId Unit(string name)
        {
            // Every id here begins with "standin.", while the host's unit, spec and symbol ids
            // begin with "autodesk.", so code that compares or parses TypeId strings sees
            // different text than it would in the host.
            return new ForgeTypeId("standin.unit:" + name + "-1.0.0");
        }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = Spec("length");
        public static ForgeTypeId SheetLength { get; } = Spec("sheetLength");
        public static ForgeTypeId DecimalSheetLength { get; } = Spec("decimalSheetLength");
        public static ForgeTypeId PipeDimension { get; } = Spec("pipeDimension");
        public static ForgeTypeId PipeSize { get; } = Spec("pipeSize");
        public static ForgeTypeId WireDiameter { get; } = Spec("wireDiameter");
        public static ForgeTypeId CableTraySize { get; } = Spec("cableTraySize");
        public static ForgeTypeId ConduitSize { get; } = Spec("conduitSize");
        public static ForgeTypeId ReinforcementLength { get; } = Spec("reinforcementLength");
        public static ForgeTypeId DuctInsulationThickness { get; } = Spec("ductInsulationThickness");
        public static ForgeTypeId DuctLiningThickness { get; } = Spec("ductLiningThickness");
        public static ForgeTypeId PipeInsulationThickness { get; } = Spec("pipeInsulationThickness");
        public static ForgeTypeId BarDiameter { get; } = Spec("barDiameter");
        public static ForgeTypeId CrackWidth { get; } = Spec("crackWidth");
        public static ForgeTypeId Displacement { get; } = Spec("displacement");
        public static ForgeTypeId ReinforcementCover { get; } = Spec("reinforcementCover");
        public static ForgeTypeId ReinforcementSpacing { get; } = Spec("reinforcementSpacing");
        public static ForgeTypeId SectionDimension { get; } = Spec("sectionDimension");
        public static ForgeTypeId SectionProperty { get; } = Spec("sectionProperty");
        public static ForgeTypeId Area { get; } = Spec("area");
        public static ForgeTypeId ReinforcementArea { get; } = Spec("reinforcementArea");
        public static ForgeTypeId SectionArea { get; } = Spec("sectionArea");
        public static ForgeTypeId Volume { get; } = Spec("volume");
        public static ForgeTypeId ReinforcementVolume { get; } = Spec("reinforcementVolume");
        public static ForgeTypeId SectionModulus { get; } = Spec("sectionModulus");
        public static ForgeTypeId PipingVolume { get; } = Spec("pipingVolume");
        public static ForgeTypeId Mass { get; } = Spec("mass");
        public static ForgeTypeId PipingMass { get; } = Spec("pipingMass");
        public static ForgeTypeId MassPerUnitLength { get; } = Spec("massPerUnitLength");
        public static ForgeTypeId PipeMassPerUnitLength { get; } = Spec("pipeMassPerUnitLength");
        public static ForgeTypeId MassPerUnitArea { get; } = Spec("massPerUnitArea");
        public static ForgeTypeId MassDensity { get; } = Spec("massDensity");
        public static ForgeTypeId ElectricalPower { get; } = Spec("electricalPower");
        public static ForgeTypeId ApparentPower { get; } = Spec("apparentPower");
        public static ForgeTypeId Wattage { get; } = Spec("wattage");
        public static ForgeTypeId Custom { get; } = Spec("custom");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = Spec("bool");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = Spec("text");
            public static ForgeTypeId MultilineText { get; } = Spec("multilineText");
            public static ForgeTypeId Url { get; } = Spec("url");
        }

        public static class Reference
        {
            public static ForgeTypeId Image { get; } = Spec("image");
            public static ForgeTypeId Material { get; } = Spec("material");
        }

        private static ForgeTypeId Spec(string name)
        {
            return new ForgeTypeId("standin.spec:" + name + "-1.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Text { get; } = new ForgeTypeId("standin.group:text-1.0.0");
    }

    public static class UnitUtils
    {
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId)
        {
            var from = UnitTable.GetUnit(currentUnitTypeId);
            var to = UnitTable.GetUnit(desiredUnitTypeId);
            if (from.Dimension != to.Dimension)
            {
                throw new Exceptions.ArgumentException("The units are not of the same kind and cannot be converted.", nameof(desiredUnitTypeId));
            }
            return value * from.Factor / to.Factor;
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return value / UnitTable.GetUnit(unitTypeId).Factor;
        }

        public static IList<ForgeTypeId> GetAllMeasurableSpecs()
        {
            // This lists only the specs that the table below registers with a default unit, which
            // is far fewer than the host lists.
            return UnitTable.Specs.Where(s => s.Value.IsMeasurable).Select(s => s.Key).ToList();
        }
    }

    /// <summary>
    /// How values of one spec are shown. A default instance (UseDefault) defers to the
    /// document's units.
    /// </summary>
    public class FormatOptions
    {
        private ForgeTypeId _unitTypeId;
        private double _accuracy;

        /// <summary>
        /// Both constructors are internal here, so add-in code cannot create FormatOptions itself,
        /// while the host's FormatOptions has public constructors.
        /// </summary>
        internal FormatOptions()
        {
            UseDefault = true;
            _unitTypeId = new ForgeTypeId();
            _accuracy = 0.01;
        }

        internal FormatOptions(ForgeTypeId unitTypeId)
        {
            UseDefault = false;
            _unitTypeId = unitTypeId;
            _accuracy = UnitTable.GetUnit(unitTypeId).DefaultAccuracy;
        }

        public bool UseDefault { get; set; }

        public bool UseDigitGrouping { get; set; }

        public double Accuracy
        {
            get
            {
                return _accuracy;
            }
            set
            {
                if (!IsValidAccuracy(value))
                {
                    throw new Exceptions.ArgumentException("The accuracy is not valid for these format options.", nameof(value));
                }
                _accuracy = value;
            }
        }

        public ForgeTypeId GetUnitTypeId()
        {
            if (UseDefault)
            {
                throw new Exceptions.InvalidOperationException("The format options use the default settings and have no unit.");
            }
            return _unitTypeId;
        }

        public bool IsValidAccuracy(double accuracy)
        {
            // Here any positive, finite accuracy passes for every unit; the host also checks the
            // value against the unit, so some values accepted here are refused there.
            return accuracy > 0 && !double.IsInfinity(accuracy) && !double.IsNaN(accuracy);
        }

        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
        {
            var symbols = new List<ForgeTypeId> { new ForgeTypeId() };
            symbols.AddRange(UnitTable.GetUnit(unitTypeId).Symbols);
            return symbols;
        }

        internal FormatOptions Copy()
        {
            return (FormatOptions)MemberwiseClone();
        }

        /// <summary>
        /// A value in internal units shown in this unit: rounded to the accuracy, the symbol
        /// after a space, e.g. "250 мм".
        /// </summary>
        internal string Format(double internalValue)
        {
            var unit = UnitTable.GetUnit(_unitTypeId);
            double value = internalValue / unit.Factor;
            double rounded = Math.Round(value / _accuracy) * _accuracy;
            int decimals = Math.Max(0, Math.Min(15, (int)Math.Ceiling(-Math.Log10(_accuracy) - 1e-9)));
            string text = rounded.ToString((UseDigitGrouping ? "N" : "F") + decimals, CultureInfo.InvariantCulture);
            var symbol = unit.Symbols.FirstOrDefault();
            return symbol == null ? text : text + " " + UnitTable.GetSymbolLabel(symbol);
        }
    }

    /// <summary>
    /// The units of a document: the format options for each spec.
    /// </summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _formatOptions = new Dictionary<ForgeTypeId, FormatOptions>();

        /// <summary>
        /// This constructor is internal and takes no unit system, unlike the host's public
        /// Units(UnitSystem). It gives each spec that has a default unit its own options, using
        /// that unit and its default accuracy.
        /// </summary>
        internal Units()
        {
            foreach (var spec in UnitTable.Specs)
            {
                if (spec.Value.DefaultUnit != null)
                {
                    _formatOptions[spec.Key] = new FormatOptions(spec.Value.DefaultUnit);
                }
            }
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId is null || !_formatOptions.TryGetValue(specTypeId, out var options))
            {
                throw new Exceptions.ArgumentException("The spec has no units.", nameof(specTypeId));
            }
            return options.Copy();
        }

        internal bool HasFormatOptions(ForgeTypeId specTypeId)
        {
            return !(specTypeId is null) && _formatOptions.ContainsKey(specTypeId);
        }
    }

    /// <summary>
    /// The units and specs this stand-in knows: dimension, size in internal units, labels and
    /// symbols (Russian, as the host's localized build shows them).
    /// </summary>
    internal static class UnitTable
    {
        internal sealed class UnitInfo
        {
            public string Dimension;
            public double Factor;
            public string Label;
            public List<ForgeTypeId> Symbols = new List<ForgeTypeId>();
            public double DefaultAccuracy;
        }

        internal sealed class SpecInfo
        {
            public bool IsMeasurable;
            public ForgeTypeId DefaultUnit;
        }

        private const double Foot = 0.3048;

        private static readonly Dictionary<ForgeTypeId, UnitInfo> _units = new Dictionary<ForgeTypeId, UnitInfo>();
        private static readonly Dictionary<ForgeTypeId, string> _symbolLabels = new Dictionary<ForgeTypeId, string>();

        internal static readonly Dictionary<ForgeTypeId, SpecInfo> Specs = new Dictionary<ForgeTypeId, SpecInfo>();

        static UnitTable()
        {
            AddUnit(UnitTypeId.Meters, "length", 1 / Foot, "Метры", "м", 0.01);
            AddUnit(UnitTypeId.Centimeters, "length", 0.01 / Foot, "Сантиметры", "см", 0.1);
            AddUnit(UnitTypeId.Millimeters, "length", 0.001 / Foot, "Миллиметры", "мм", 1);
            AddUnit(UnitTypeId.SquareMeters, "area", 1 / (Foot * Foot), "Квадратные метры", "м²", 0.01);
            AddUnit(UnitTypeId.SquareCentimeters, "area", 1e-4 / (Foot * Foot), "Квадратные сантиметры", "см²", 0.01);
            AddUnit(UnitTypeId.SquareMillimeters, "area", 1e-6 / (Foot * Foot), "Квадратные миллиметры", "мм²", 0.01);
            AddUnit(UnitTypeId.CubicMeters, "volume", 1 / (Foot * Foot * Foot), "Кубические метры", "м³", 0.01);
            AddUnit(UnitTypeId.CubicCentimeters, "volume", 1e-6 / (Foot * Foot * Foot), "Кубические сантиметры", "см³", 0.01);
            AddUnit(UnitTypeId.CubicMillimeters, "volume", 1e-9 / (Foot * Foot * Foot), "Кубические миллиметры", "мм³", 0.01);
            AddUnit(UnitTypeId.Kilograms, "mass", 1, "Килограммы", "кг", 0.01);
            AddUnit(UnitTypeId.Tonnes, "mass", 1000, "Тонны", "т", 0.01);
            AddUnit(UnitTypeId.KilogramsPerMeter, "massPerLength", Foot, "Килограммы на метр", "кг/м", 0.01);
            AddUnit(UnitTypeId.KilogramsPerSquareMeter, "massPerArea", Foot * Foot, "Килограммы на квадратный метр", "кг/м²", 0.01);
            AddUnit(UnitTypeId.KilogramsPerCubicMeter, "massPerVolume", Foot * Foot * Foot, "Килограммы на кубический метр", "кг/м³", 0.01);
            AddUnit(UnitTypeId.Watts, "power", 1, "Ватты", "Вт", 1);
            AddUnit(UnitTypeId.Kilowatts, "power", 1000, "Киловатты", "кВт", 0.01);
            AddUnit(UnitTypeId.General, "number", 1, "Общие", null, 0.01);
            AddUnit(UnitTypeId.Fixed, "number", 1, "Фиксированные", null, 0.01);
            AddUnit(UnitTypeId.Custom, "custom", 1, "Пользовательские", null, 0.01);

            foreach (var spec in new[]
                     {
                         SpecTypeId.Length, SpecTypeId.SheetLength, SpecTypeId.DecimalSheetLength, SpecTypeId.PipeDimension,
                         SpecTypeId.PipeSize, SpecTypeId.WireDiameter, SpecTypeId.CableTraySize, SpecTypeId.ConduitSize,
                         SpecTypeId.ReinforcementLength, SpecTypeId.DuctInsulationThickness, SpecTypeId.DuctLiningThickness,
                         SpecTypeId.PipeInsulationThickness, SpecTypeId.BarDiameter, SpecTypeId.CrackWidth,
                         SpecTypeId.Displacement, SpecTypeId.ReinforcementCover, SpecTypeId.ReinforcementSpacing,
                         SpecTypeId.SectionDimension, SpecTypeId.SectionProperty
                     })
            {
                AddSpec(spec, UnitTypeId.Millimeters);
            }
            foreach (var spec in new[] { SpecTypeId.Area, SpecTypeId.ReinforcementArea, SpecTypeId.SectionArea })
            {
                AddSpec(spec, UnitTypeId.SquareMeters);
            }
            foreach (var spec in new[] { SpecTypeId.Volume, SpecTypeId.ReinforcementVolume, SpecTypeId.SectionModulus, SpecTypeId.PipingVolume })
            {
                AddSpec(spec, UnitTypeId.CubicMeters);
            }
            AddSpec(SpecTypeId.Mass, UnitTypeId.Kilograms);
            AddSpec(SpecTypeId.PipingMass, UnitTypeId.Kilograms);
            AddSpec(SpecTypeId.MassPerUnitLength, UnitTypeId.KilogramsPerMeter);
            AddSpec(SpecTypeId.PipeMassPerUnitLength, UnitTypeId.KilogramsPerMeter);
            AddSpec(SpecTypeId.MassPerUnitArea, UnitTypeId.KilogramsPerSquareMeter);
            AddSpec(SpecTypeId.MassDensity, UnitTypeId.KilogramsPerCubicMeter);
            AddSpec(SpecTypeId.ElectricalPower, UnitTypeId.Watts);
            AddSpec(SpecTypeId.ApparentPower, UnitTypeId.Watts);
            AddSpec(SpecTypeId.Wattage, UnitTypeId.Watts);

            Specs[SpecTypeId.Custom] = new SpecInfo { DefaultUnit = UnitTypeId.Custom };
            foreach (var spec in new[]
                     {
                         SpecTypeId.Boolean.YesNo, SpecTypeId.String.Text, SpecTypeId.String.MultilineText,
                         SpecTypeId.String.Url, SpecTypeId.Reference.Image, SpecTypeId.Reference.Material
                     })
            {
                Specs[spec] = new SpecInfo();
            }
        }

        private static void AddUnit(ForgeTypeId unit, string dimension, double factor, string label, string symbol, double accuracy)
        {
            var info = new UnitInfo { Dimension = dimension, Factor = factor, Label = label, DefaultAccuracy = accuracy };
            if (symbol != null)
            {
                var symbolId = new ForgeTypeId(unit.TypeId.Replace("standin.unit:", "standin.symbol:"));
                info.Symbols.Add(symbolId);
                _symbolLabels[symbolId] = symbol;
            }
            _units[unit] = info;
        }

        private static void AddSpec(ForgeTypeId spec, ForgeTypeId defaultUnit)
        {
            Specs[spec] = new SpecInfo { IsMeasurable = true, DefaultUnit = defaultUnit };
        }

        internal static UnitInfo GetUnit(ForgeTypeId unitTypeId)
        {
            if (unitTypeId is null || !_units.TryGetValue(unitTypeId, out var info))
            {
                throw new Exceptions.ArgumentException("The unit is not a valid unit type id.", nameof(unitTypeId));
            }
            return info;
        }

        internal static bool IsUnit(ForgeTypeId unitTypeId)
        {
            return !(unitTypeId is null) && _units.ContainsKey(unitTypeId);
        }

        /// <summary>
        /// The dimension the values of a spec have; null for specs without units.
        /// </summary>
        internal static string GetSpecDimension(ForgeTypeId specTypeId)
        {
            if (specTypeId is null || !Specs.TryGetValue(specTypeId, out var info) || info.DefaultUnit == null)
            {
                return null;
            }
            return _units[info.DefaultUnit].Dimension;
        }

        internal static string GetSymbolLabel(ForgeTypeId symbolTypeId)
        {
            if (symbolTypeId is null || !_symbolLabels.TryGetValue(symbolTypeId, out var label))
            {
                throw new Exceptions.ArgumentException("The symbol is not a valid symbol type id.", nameof(symbolTypeId));
            }
            return label;
        }
    }
}
