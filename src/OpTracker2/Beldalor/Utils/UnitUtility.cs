using System;
using System.Linq;
using Esri.ArcGISRuntime.Geometry;

namespace Beldalor.Utils
{
    /// <summary>
    /// Turns the length unit names the settings hold (for example "Meters" or "Feet", or their symbols "m" and
    /// "ft") into ArcGIS linear units and their symbols, and the area unit names into area units. A missing or
    /// unknown name counts as meters (square meters).
    /// </summary>
    public static class UnitUtility
    {
        private static readonly LinearUnit[] _units =
        {
            LinearUnits.Meters, LinearUnits.Feet, LinearUnits.Kilometers, LinearUnits.Miles, LinearUnits.Yards,
            LinearUnits.NauticalMiles, LinearUnits.Centimeters, LinearUnits.Inches
        };

        private static readonly AreaUnit[] _areaUnits =
        {
            AreaUnits.SquareMeters, AreaUnits.SquareKilometers, AreaUnits.Hectares, AreaUnits.Acres, AreaUnits.SquareFeet,
            AreaUnits.SquareYards, AreaUnits.SquareMiles
        };

        public static LinearUnit GetLinearUnit(string unitName)
        {
            string name = unitName?.Trim();
            return _units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) || u.Abbreviation == name) ?? LinearUnits.Meters;
        }

        public static string GetUnitSymbol(string unitName)
        {
            return GetLinearUnit(unitName).Abbreviation;
        }

        /// <summary>
        /// The area unit of that name (for example "SquareMeters" or "Hectares") or symbol; square meters otherwise.
        /// </summary>
        public static AreaUnit GetAreaUnit(string unitName)
        {
            string name = unitName?.Trim();
            return _areaUnits.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) || u.Abbreviation == name) ?? AreaUnits.SquareMeters;
        }
    }
}
