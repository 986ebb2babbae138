// Stand-in for Autodesk Revit API (Autodesk.Revit.DB units): ForgeTypeId, unit and spec ids, conversions from and to Revit's internal feet.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? "";
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other)
        {
            return other != null && other.TypeId == TypeId;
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
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");

        /// <summary>
        /// These are internal in this stub. Revit makes UnitTypeId.SquareMeters and CubicMeters
        /// public, beside many more units.
        /// </summary>
        internal static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("unit:squareMeters");
        internal static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("unit:cubicMeters");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:volume");
    }

    // internal units are feet (and square and cubic feet)
    public static class UnitUtils
    {
        private static readonly Dictionary<ForgeTypeId, double> s_unitsPerInternal = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.Meters, 0.3048 },
            { UnitTypeId.Millimeters, 304.8 },
            { UnitTypeId.SquareMeters, 0.3048 * 0.3048 },
            { UnitTypeId.CubicMeters, 0.3048 * 0.3048 * 0.3048 },
        };

        /// <summary>
        /// Only the four listed units convert here, and any other throws. Revit converts between
        /// internal units and every unit it defines.
        /// </summary>
        private static double Factor(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || !s_unitsPerInternal.TryGetValue(unitTypeId, out double factor))
            {
                throw new ArgumentException("Unknown unit: " + unitTypeId, nameof(unitTypeId));
            }
            return factor;
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return value * Factor(unitTypeId);
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return value / Factor(unitTypeId);
        }
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId m_unitTypeId;

        internal FormatOptions(ForgeTypeId unitTypeId)
        {
            m_unitTypeId = unitTypeId;
        }

        public ForgeTypeId GetUnitTypeId()
        {
            return m_unitTypeId;
        }
    }

    // a metric project: millimetres, square and cubic metres
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> m_formats = new Dictionary<ForgeTypeId, FormatOptions>
        {
            { SpecTypeId.Length, new FormatOptions(UnitTypeId.Millimeters) },
            { SpecTypeId.Area, new FormatOptions(UnitTypeId.SquareMeters) },
            { SpecTypeId.Volume, new FormatOptions(UnitTypeId.CubicMeters) },
        };

        /// <summary>
        /// Only length, area and volume have options here, fixed at millimetres, square and cubic
        /// metres for every project. In Revit the options come from the project's own unit
        /// settings.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            return m_formats.TryGetValue(specTypeId, out FormatOptions options) ? options : throw new ArgumentException("Unknown spec: " + specTypeId, nameof(specTypeId));
        }
    }

    public static class LabelUtils
    {
        private static readonly Dictionary<ForgeTypeId, string> s_labels = new Dictionary<ForgeTypeId, string>
        {
            { UnitTypeId.Meters, "Meters" },
            { UnitTypeId.Millimeters, "Millimeters" },
            { UnitTypeId.SquareMeters, "Square meters" },
            { UnitTypeId.CubicMeters, "Cubic meters" },
        };

        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            return s_labels.TryGetValue(unitTypeId, out string label) ? label : throw new ArgumentException("Unknown unit: " + unitTypeId, nameof(unitTypeId));
        }
    }
}
