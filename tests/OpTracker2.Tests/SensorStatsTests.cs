/*
 * Checks SensorStatsModel's condensing: for 1, -2 and 4 the mean is 1, and squared deviations 0 +
 * 9 + 9 = 18 give a sample standard deviation of √(18 / 2) = 3, while a single reading gives a
 * count of 0.
 */
using System.Collections.Generic;
using OpTracker2.Models;
using Xunit;

namespace OpTracker2.Tests
{
    public class SensorStatsTests
    {
        [Fact]
        public void ReadingsAreCondensedIntoTheirStatistics()
        {
            var stats = new SensorStatsModel(new List<double> { 1, -2, 4 });

            Assert.Equal(3, stats.SensorDataCount);
            Assert.Equal(-2, stats.SensorDataMin);
            Assert.Equal(4, stats.SensorDataMax);
            Assert.Equal(1, stats.SensorDataAverage);
            Assert.Equal(3, stats.SensorDataSD.Value, 6);
            Assert.Equal(7, stats.SensorDataDelta);
            Assert.Equal(0, new SensorStatsModel(new List<double> { 5 }).SensorDataCount);
        }
    }
}
