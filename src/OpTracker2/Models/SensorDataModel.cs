/*
 * Groups raw sensor readings as ten independent public lists of doubles: X, Y and Z lists for
 * three sensor groups plus one compass list. Each list starts empty, and nothing keeps the lists
 * the same length.
 */
using System.Collections.Generic;

namespace OpTracker2.Models
{
    public class SensorDataModel
    {
     
        public List<double> SensorAcc_X = new List<double>();
        public List<double> SensorAcc_Y = new List<double>();
        public List<double> SensorAcc_Z = new List<double>();

        public List<double> SensorGyro_X = new List<double>();
        public List<double> SensorGyro_Y = new List<double>();
        public List<double> SensorGyro_Z = new List<double>();

        public List<double> SensorMag_X = new List<double>();
        public List<double> SensorMag_Y = new List<double>();
        public List<double> SensorMag_Z = new List<double>();

        public List<double> SensorCompass_M = new List<double>();
    }
}
