// Part of the VALNENO device library (written for this project): a GPS point with the receiver's
// state for it.
using System;

namespace VALNENO.Lib.GIS
{
    [Serializable]
    public class GPSPointStateInfo : GPSPoint
    {
        public GPSPointState State { get; set; } = new GPSPointState();
    }
}
