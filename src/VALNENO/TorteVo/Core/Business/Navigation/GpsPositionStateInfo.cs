/*
 * Packs two GPS readings, the current unfiltered point and the last filtered point, each with its
 * quality state, into one fixed-layout byte block, and reads them back from it. FromByteArray cuts
 * the block into four slices at fixed offsets and hands each slice to the point and state
 * deserializers. ToByteArray concatenates the same four parts in the same order. Equals compares
 * both readings field by field.
 */
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Core.Extensions;
using VALNENO.Lib.GIS;
using VALNENO.Shared.TorteVo.Helpers;
using Newtonsoft.Json;
using System;

namespace VALNENO.TorteVo.Core.Business.Navigation
{
    [Serializable]
    public class GpsPositionStateInfo : IByteArraySerializer
    {
        /// <summary>
        /// The offsets give a 98-byte block: the current point at bytes 0..28, its state at 29..48,
        /// the filtered point at 49..77 and its state at 78..97. The filtered block starts at 49
        /// because 29 + 20 = 49, which places it right after the first state.
        /// </summary>
        private const ushort CurrentGpsPointIndex = 0;
        private const ushort CurrentGpsStateIndex = CurrentGpsPointIndex + GpsPointExtension.DataLength;
        private const ushort LastGpsPointIndex = 49;
        private const ushort LastGpsStateIndex = LastGpsPointIndex + GpsPointExtension.DataLength;
        private const ushort GpsStateDataLength = 20;

        public GPSPointStateInfo CurrentUnfilteredGpsPoint { get; set; }

        public GPSPointStateInfo LastGpsPointFiltered { get; set; }

        public void FromByteArray(byte[] data)
        {
            // Each call replaces both properties with new instances, so values from earlier calls
            // are dropped. The next line fills State straight after construction, so it relies on
            // a new GPSPointStateInfo already having a State object.
            CurrentUnfilteredGpsPoint = new GPSPointStateInfo();
            CurrentUnfilteredGpsPoint.FromByteArray(ByteArrayHelper.SubArray(data, CurrentGpsPointIndex, GpsPointExtension.DataLength));
            CurrentUnfilteredGpsPoint.State.FromByteArray(ByteArrayHelper.SubArray(data, CurrentGpsStateIndex, GpsStateDataLength));

            LastGpsPointFiltered = new GPSPointStateInfo();
            LastGpsPointFiltered.FromByteArray(ByteArrayHelper.SubArray(data, LastGpsPointIndex, GpsPointExtension.DataLength));
            LastGpsPointFiltered.State.FromByteArray(ByteArrayHelper.SubArray(data, LastGpsStateIndex, GpsStateDataLength));
        }

        public byte[] ToByteArray()
        {
            // The parts are written in the same order FromByteArray reads them. The output reads
            // back correctly only if each point produces 29 bytes and each state produces 20, as
            // the offsets assume.
            return ByteArrayHelper.Combine(this.CurrentUnfilteredGpsPoint.ToByteArray(), this.CurrentUnfilteredGpsPoint.State.ToByteArray(), this.LastGpsPointFiltered.ToByteArray(), this.LastGpsPointFiltered.State.ToByteArray());
        }

        /// <summary>
        /// Compares X, Y, Z, the NMEA flag and the five state fields of both readings by value.
        /// TimeTag is not compared, so two snapshots taken at different times with the same
        /// readings are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            GpsPositionStateInfo that = (GpsPositionStateInfo)obj;

            if (this.CurrentUnfilteredGpsPoint.X == that.CurrentUnfilteredGpsPoint.X &&
                this.CurrentUnfilteredGpsPoint.Y == that.CurrentUnfilteredGpsPoint.Y &&
                this.CurrentUnfilteredGpsPoint.Z == that.CurrentUnfilteredGpsPoint.Z &&
                this.CurrentUnfilteredGpsPoint.IsNMEAFormat == that.CurrentUnfilteredGpsPoint.IsNMEAFormat &&
                this.CurrentUnfilteredGpsPoint.State.DGPS_Age == that.CurrentUnfilteredGpsPoint.State.DGPS_Age &&
                this.CurrentUnfilteredGpsPoint.State.HDOP == that.CurrentUnfilteredGpsPoint.State.HDOP &&
                this.CurrentUnfilteredGpsPoint.State.PrecisionRadius == that.CurrentUnfilteredGpsPoint.State.PrecisionRadius &&
                this.CurrentUnfilteredGpsPoint.State.SatelliteCount == that.CurrentUnfilteredGpsPoint.State.SatelliteCount &&
                this.CurrentUnfilteredGpsPoint.State.Status == that.CurrentUnfilteredGpsPoint.State.Status &&
                this.LastGpsPointFiltered.X == that.LastGpsPointFiltered.X &&
                this.LastGpsPointFiltered.Y == that.LastGpsPointFiltered.Y &&
                this.LastGpsPointFiltered.Z == that.LastGpsPointFiltered.Z &&
                this.LastGpsPointFiltered.IsNMEAFormat == that.LastGpsPointFiltered.IsNMEAFormat &&
                this.LastGpsPointFiltered.State.DGPS_Age == that.LastGpsPointFiltered.State.DGPS_Age &&
                this.LastGpsPointFiltered.State.HDOP == that.LastGpsPointFiltered.State.HDOP &&
                this.LastGpsPointFiltered.State.PrecisionRadius == that.LastGpsPointFiltered.State.PrecisionRadius &&
                this.LastGpsPointFiltered.State.SatelliteCount == that.LastGpsPointFiltered.State.SatelliteCount &&
                this.LastGpsPointFiltered.State.Status == that.LastGpsPointFiltered.State.Status)
            {
                return true;
            }
            return false;
        }
    }
}
