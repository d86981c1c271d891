/*
 * Computes summary statistics for a list of doubles: count, min, max, mean, sample standard
 * deviation and the sum of absolute values. The constructor fills the read-only properties once,
 * and inputs with fewer than two values produce zeros throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Beldalor.Utils;

namespace OpTracker2.Models
{
    class SensorStatsModel
    {
        public int? SensorDataCount { get; private set; }
        public double? SensorDataMin { get; private set; }
        public double? SensorDataMax { get; private set; }
        public double? SensorDataAverage { get; private set; }
        public double? SensorDataSD { get; private set; }
        public double? SensorDataDelta { get; private set; }

        public SensorStatsModel(List<double> sensorDataVal)
        {
            try
            {
                // Every property uses the same more-than-one-value test, so both an empty list and
                // a single-value list report Count 0 and all-zero statistics. This also keeps
                // FindStandardDeviation away from its n - 1 division by zero.
                SensorDataCount = sensorDataVal.Count > 1 ? sensorDataVal.Count : 0;
                SensorDataMin = sensorDataVal.Count > 1 ? sensorDataVal.Min() : 0;
                SensorDataMax = sensorDataVal.Count > 1 ? sensorDataVal.Max() : 0;
                SensorDataAverage = sensorDataVal.Count > 1 ? sensorDataVal.Average() : 0;
                SensorDataSD = sensorDataVal.Count > 1 ? FindStandardDeviation(sensorDataVal) : 0;
                SensorDataDelta = sensorDataVal.Count > 1 ? FindDelta(sensorDataVal) : 0;

            }

            catch (Exception e)
            {
                // Any failure, including a null list, is rethrown as a plain Exception that
                // carries only the original message.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns the sample standard deviation, dividing by n - 1. For [1, 3] the mean is 2, the
        /// squared deviations sum to 2, and the result is sqrt(2 / 1) ≈ 1.414.
        /// </summary>
        private double? FindStandardDeviation(List<double> dataList)
        {
            double stdv = 0;

            if (dataList.Count() > 0)
            {
                //Compute the Average      
                double Avg = dataList.Average();
                //Perform the Sum of (value-avg)^2      
                double sum = dataList.Sum(d => Math.Pow(d - Avg, 2));

                //Put it all together      
                stdv = Math.Sqrt((sum) / (dataList.Count() - 1));
            }
            if (stdv < Single.MinValue) stdv = 0;

            _ = Metrics.LogEvent("Successfull created StandardDeviation, SensorStatsModel", null, "FindStandardDeviation");
            return stdv;
        }

        /// <summary>
        /// Sums absolute values rather than differences between consecutive samples. For [-2, 3]
        /// the result is 2 + 3 = 5.
        /// </summary>
        private double? FindDelta(List<double> dataList)
        {
            double delta = dataList.Select(Math.Abs).ToList().Sum();

            if (delta < Single.MinValue) delta = 0;
            return delta;
        }
    }
}
