// Part of the VALNENO device library (written for this project): a WGS84 GPS point (X longitude,
// Y latitude, Z altitude in metres). Its 29-byte form is GpsPointExtension's.
using System;
using System.Globalization;

namespace VALNENO.Lib.GIS
{
    [Serializable]
    public class GPSPoint
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public DateTime TimeTag { get; set; }

        public bool IsNMEAFormat { get; set; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:F6} {1:F6} {2:F1} at {3:O}", X, Y, Z, TimeTag);
    }
}
