/*
 * Sends device payload objects through ToByteArray and back through FromByteArray, and compares
 * the fields that come out. One test covers a GPS position state made of two points; the other
 * covers the general parameters with their code lists, machine name and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALNENO.Lib.GIS;
using VALNENO.TorteVo.Core.Business.Navigation;
using VALNENO.TorteVo.Core.Business.TES.Configuration;
using Xunit;

namespace OpTracker2.Tests
{
    public class DevicePayloadTests
    {
        /// <summary>
        /// Z, time, HDOP and precision radius are fixed. Only the coordinates and the satellite
        /// count vary, so the two points of a state can be told apart.
        /// </summary>
        private static GPSPointStateInfo Point(double x, double y, ushort satellites)
        {
            var point = new GPSPointStateInfo { X = x, Y = y, Z = 182.5, TimeTag = new DateTime(2026, 5, 4, 10, 0, 0), IsNMEAFormat = true };
            point.State.HDOP = 0.9f;
            point.State.PrecisionRadius = 2.5;
            point.State.SatelliteCount = satellites;
            return point;
        }

        [Fact]
        public void PositionStateRoundTripsThroughIts98Bytes()
        {
            var sent = new GpsPositionStateInfo { CurrentUnfilteredGpsPoint = Point(13.2031, 59.9512, 11), LastGpsPointFiltered = Point(13.2030, 59.9511, 9) };

            byte[] bytes = sent.ToByteArray();
            var received = new GpsPositionStateInfo();
            received.FromByteArray(bytes);

            // The two points together always serialize to 98 bytes.
            Assert.Equal(98, bytes.Length);
            Assert.Equal(sent, received);
            // These per-field checks use different satellite counts (11 and 9), so they also show
            // that the current and the filtered point have not been swapped.
            Assert.Equal((13.2031, 11, 2.5), (received.CurrentUnfilteredGpsPoint.X, (int)received.CurrentUnfilteredGpsPoint.State.SatelliteCount, received.CurrentUnfilteredGpsPoint.State.PrecisionRadius));
            Assert.Equal(9, received.LastGpsPointFiltered.State.SatelliteCount);
        }

        [Fact]
        public void ConfigurationWithCodeListsRoundTrips()
        {
            var sent = new GeneralParametersTorteVo2
            {
                Version = 2, IgnoreStopsShorterThan = 120, EnableStopCodePrompt = true, StopCodePromptDelay = 30, PacketTransmissionDelay = 5,
                StopCodes = new List<CodesInfo> { new CodesInfo { codes = 11, codesName = "Lunch" }, new CodesInfo { codes = 12, codesName = "Refuel" } },
                ActivityCodes = new List<CodesInfo> { new CodesInfo { codes = 70000, codesName = "Thinning" } },
                MachineName = "Harvester 7", MotionSensorEnabled = true
            };

            var received = new GeneralParametersTorteVo2();
            received.FromByteArray(sent.ToByteArray());

            // The stop codes must come back in the order they were sent.
            Assert.Equal(new[] { (11u, "Lunch"), (12u, "Refuel") }, received.StopCodes.Select(c => (c.codes, c.codesName)));
            // 70000 is above 65535, so this value survives only if codes is stored wider than 16
            // bits.
            Assert.Equal((70000u, "Thinning"), (received.ActivityCodes.Single().codes, received.ActivityCodes.Single().codesName));
            Assert.Equal(("Harvester 7", true, 120u, 5u), (received.MachineName, received.MotionSensorEnabled, received.IgnoreStopsShorterThan, received.PacketTransmissionDelay));
        }
    }
}
