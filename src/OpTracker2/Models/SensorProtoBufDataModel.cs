/*
 * Collects per-interval sensor and motion statistics as parallel column lists and packs them into
 * a compressed protobuf payload. Each call to AddDataFromUnsyncedTrack appends one value to every
 * list, so index i across all the lists describes the same track record. MachineSwath is a single
 * value that the most recent call overwrites. ExportToZip serializes the whole object with
 * protobuf-net and wraps the bytes in a single-entry zip archive returned as a byte array, so it
 * should run after all records have been added.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Beldalor.Utils;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;    
using ICSharpCode.SharpZipLib.Core;

namespace OpTracker2.Models
{
    /// <summary>
    /// Every public list is a protobuf field, and together they act as columns of one table. Fields
    /// 1-60 cover accelerometer, gyroscope and magnetometer X/Y/Z plus the compass, each with
    /// Count, Min, Max, Average, SD and Delta.
    /// </summary>
    [ProtoContract]
    public class SensorProtoBufDataModel
    {
        /// <summary>
        /// The ProtoMember numbers are the wire identity of each field. Renumbering or reusing a
        /// number changes how existing serialized payloads are read, so new fields need new
        /// numbers.
        /// </summary>
        [ProtoMember(1)]
        public List<int?> SensorAccXCount = new List<int?>();

        [ProtoMember(2)]
        public List<float?> SensorAccXMin = new List<float?>();

        [ProtoMember(3)]
        public List<float?> SensorAccXMax = new List<float?>();

        [ProtoMember(4)]
        public List<float?> SensorAccXAverage = new List<float?>();

        [ProtoMember(5)]
        public List<float?> SensorAccXSD = new List<float?>();

        [ProtoMember(6)]
        public List<float?> SensorAccXDelta = new List<float?>();

        [ProtoMember(7)]
        public List<int?> SensorAccYCount = new List<int?>();

        [ProtoMember(8)]
        public List<float?> SensorAccYMin = new List<float?>();

        [ProtoMember(9)]
        public List<float?> SensorAccYMax = new List<float?>();

        [ProtoMember(10)]
        public List<float?> SensorAccYAverage = new List<float?>();

        [ProtoMember(11)]
        public List<float?> SensorAccYSD = new List<float?>();

        [ProtoMember(12)]
        public List<float?> SensorAccYDelta = new List<float?>();

        [ProtoMember(13)]
        public List<int?> SensorAccZCount = new List<int?>();

        [ProtoMember(14)]
        public List<float?> SensorAccZMin = new List<float?>();

        [ProtoMember(15)]
        public List<float?> SensorAccZMax = new List<float?>();

        [ProtoMember(16)]
        public List<float?> SensorAccZAverage = new List<float?>();

        [ProtoMember(17)]
        public List<float?> SensorAccZSD = new List<float?>();

        [ProtoMember(18)]
        public List<float?> SensorAccZDelta = new List<float?>();



        [ProtoMember(19)]
        public List<int?> SensorGyroXCount = new List<int?>();

        [ProtoMember(20)]
        public List<float?> SensorGyroXMin = new List<float?>();

        [ProtoMember(21)]
        public List<float?> SensorGyroXMax = new List<float?>();

        [ProtoMember(22)]
        public List<float?> SensorGyroXAverage = new List<float?>();

        [ProtoMember(23)]
        public List<float?> SensorGyroXSD = new List<float?>();

        [ProtoMember(24)]
        public List<float?> SensorGyroXDelta = new List<float?>();

        [ProtoMember(25)]
        public List<int?> SensorGyroYCount = new List<int?>();

        [ProtoMember(26)]
        public List<float?> SensorGyroYMin = new List<float?>();

        [ProtoMember(27)]
        public List<float?> SensorGyroYMax = new List<float?>();

        [ProtoMember(28)]
        public List<float?> SensorGyroYAverage = new List<float?>();

        [ProtoMember(29)]
        public List<float?> SensorGyroYSD = new List<float?>();

        [ProtoMember(30)]
        public List<float?> SensorGyroYDelta = new List<float?>();

        [ProtoMember(31)]
        public List<int?> SensorGyroZCount = new List<int?>();

        [ProtoMember(32)]
        public List<float?> SensorGyroZMin = new List<float?>();

        [ProtoMember(33)]
        public List<float?> SensorGyroZMax = new List<float?>();

        [ProtoMember(34)]
        public List<float?> SensorGyroZAverage = new List<float?>();

        [ProtoMember(35)]
        public List<float?> SensorGyroZSD = new List<float?>();

        [ProtoMember(36)]
        public List<float?> SensorGyroZDelta = new List<float?>();



        [ProtoMember(37)]
        public List<int?> SensorMagXCount = new List<int?>();

        [ProtoMember(38)]
        public List<float?> SensorMagXMin = new List<float?>();

        [ProtoMember(39)]
        public List<float?> SensorMagXMax = new List<float?>();

        [ProtoMember(40)]
        public List<float?> SensorMagXAverage = new List<float?>();

        [ProtoMember(41)]
        public List<float?> SensorMagXSD = new List<float?>();

        [ProtoMember(42)]
        public List<float?> SensorMagXDelta = new List<float?>();

        [ProtoMember(43)]
        public List<int?> SensorMagYCount = new List<int?>();

        [ProtoMember(44)]
        public List<float?> SensorMagYMin = new List<float?>();

        [ProtoMember(45)]
        public List<float?> SensorMagYMax = new List<float?>();

        [ProtoMember(46)]
        public List<float?> SensorMagYAverage = new List<float?>();

        [ProtoMember(47)]
        public List<float?> SensorMagYSD = new List<float?>();

        [ProtoMember(48)]
        public List<float?> SensorMagYDelta = new List<float?>();

        [ProtoMember(49)]
        public List<int?> SensorMagZCount = new List<int?>();

        [ProtoMember(50)]
        public List<float?> SensorMagZMin = new List<float?>();

        [ProtoMember(51)]
        public List<float?> SensorMagZMax = new List<float?>();

        [ProtoMember(52)]
        public List<float?> SensorMagZAverage = new List<float?>();

        [ProtoMember(53)]
        public List<float?> SensorMagZSD = new List<float?>();

        [ProtoMember(54)]
        public List<float?> SensorMagZDelta = new List<float?>();


        /// <summary>
        /// The compass columns are filled from the track's CompassMegH* properties in
        /// AddDataFromUnsyncedTrack.
        /// </summary>
        [ProtoMember(55)]
        public List<int?> SensorCompassMCount = new List<int?>();

        [ProtoMember(56)]
        public List<float?> SensorCompassMMin = new List<float?>();

        [ProtoMember(57)]
        public List<float?> SensorCompassMMax = new List<float?>();

        [ProtoMember(58)]
        public List<float?> SensorCompassMAverage = new List<float?>();

        [ProtoMember(59)]
        public List<float?> SensorCompassMSD = new List<float?>();

        [ProtoMember(60)]
        public List<float?> SensorCompassMDelta = new List<float?>();

        /// <summary>
        /// Holds Unix epoch milliseconds rather than DateTime values; the conversion happens in
        /// AddDataFromUnsyncedTrack.
        /// </summary>
        [ProtoMember(61)]
        public List<long?> DateUTC = new List<long?>();

        [ProtoMember(62)]
        public List<float?> Course = new List<float?>();

        /// <summary>
        /// Unlike the neighbouring columns, this list holds non-nullable floats.
        /// </summary>
        [ProtoMember(63)]
        public List<float> Velocity = new List<float>();

        [ProtoMember(64)]
        public List<float?> MinHeading = new List<float?>();

        [ProtoMember(65)]
        public List<float?> MaxHeading = new List<float?>();

        [ProtoMember(66)]
        public List<float?> MeanHeading = new List<float?>();

        [ProtoMember(67)]
        public List<float?> DeltaHeading = new List<float?>();

        [ProtoMember(68)]
        public List<int?> HeadingCount = new List<int?>();

        [ProtoMember(69)]
        public List<float?> MinVelocity = new List<float?>();

        [ProtoMember(70)]
        public List<float?> MaxVelocity = new List<float?>();

        [ProtoMember(71)]
        public List<float?> MeanVelocity = new List<float?>();

        [ProtoMember(72)]
        public List<float?> DeltaVelocity = new List<float?>();

        [ProtoMember(73)]
        public List<int?> VelocityCount = new List<int?>();

        /// <summary>
        /// Stays -1 until the first AddDataFromUnsyncedTrack call. It is a single scalar, not a
        /// column, so after several calls only the last track's swath is kept.
        /// </summary>
        [ProtoMember(74)]
        public float MachineSwath = -1;

        /// <summary>
        /// Appends exactly one entry to each of the 73 lists, so the lists keep equal lengths as
        /// long as they are only filled through this method. A null UnsyncedTrack throws on the
        /// first property read, before any list has been changed.
        /// </summary>
        public void AddDataFromUnsyncedTrack(UnsyncedTrackFeatureModel UnsyncedTrack)
        {
            // Each axis is handled in the same Count, Min, Max, Average, SD, Delta order as the
            // field declarations, which keeps source and target properties easy to match.
            SensorAccXCount.Add(UnsyncedTrack.AccelerometerXCount);
            SensorAccXMin.Add(UnsyncedTrack.AccelerometerXMin);
            SensorAccXMax.Add(UnsyncedTrack.AccelerometerXMax);
            SensorAccXAverage.Add(UnsyncedTrack.AccelerometerXAverage);
            SensorAccXSD.Add(UnsyncedTrack.AccelerometerXSD);
            SensorAccXDelta.Add(UnsyncedTrack.AccelerometerXDelta);
            SensorAccYCount.Add(UnsyncedTrack.AccelerometerYCount);
            SensorAccYMin.Add(UnsyncedTrack.AccelerometerYMin);
            SensorAccYMax.Add(UnsyncedTrack.AccelerometerYMax);
            SensorAccYAverage.Add(UnsyncedTrack.AccelerometerYAverage);
            SensorAccYSD.Add(UnsyncedTrack.AccelerometerYSD);
            SensorAccYDelta.Add(UnsyncedTrack.AccelerometerYDelta);
            SensorAccZCount.Add(UnsyncedTrack.AccelerometerZCount);
            SensorAccZMin.Add(UnsyncedTrack.AccelerometerZMin);
            SensorAccZMax.Add(UnsyncedTrack.AccelerometerZMax);
            SensorAccZAverage.Add(UnsyncedTrack.AccelerometerZAverage);
            SensorAccZSD.Add(UnsyncedTrack.AccelerometerZSD);
            SensorAccZDelta.Add(UnsyncedTrack.AccelerometerZDelta);

            SensorGyroXCount.Add(UnsyncedTrack.GyroscopeXCount);
            SensorGyroXMin.Add(UnsyncedTrack.GyroscopeXMin);
            SensorGyroXMax.Add(UnsyncedTrack.GyroscopeXMax);
            SensorGyroXAverage.Add(UnsyncedTrack.GyroscopeXAverage);
            SensorGyroXSD.Add(UnsyncedTrack.GyroscopeXSD);
            SensorGyroXDelta.Add(UnsyncedTrack.GyroscopeXDelta);
            SensorGyroYCount.Add(UnsyncedTrack.GyroscopeYCount);
            SensorGyroYMin.Add(UnsyncedTrack.GyroscopeYMin);
            SensorGyroYMax.Add(UnsyncedTrack.GyroscopeYMax);
            SensorGyroYAverage.Add(UnsyncedTrack.GyroscopeYAverage);
            SensorGyroYSD.Add(UnsyncedTrack.GyroscopeYSD);
            SensorGyroYDelta.Add(UnsyncedTrack.GyroscopeYDelta);
            SensorGyroZCount.Add(UnsyncedTrack.GyroscopeZCount);
            SensorGyroZMin.Add(UnsyncedTrack.GyroscopeZMin);
            SensorGyroZMax.Add(UnsyncedTrack.GyroscopeZMax);
            SensorGyroZAverage.Add(UnsyncedTrack.GyroscopeZAverage);
            SensorGyroZSD.Add(UnsyncedTrack.GyroscopeZSD);
            SensorGyroZDelta.Add(UnsyncedTrack.GyroscopeZDelta);

            SensorMagXCount.Add(UnsyncedTrack.MagnetometerXCount);
            SensorMagXMin.Add(UnsyncedTrack.MagnetometerXMin);
            SensorMagXMax.Add(UnsyncedTrack.MagnetometerXMax);
            SensorMagXAverage.Add(UnsyncedTrack.MagnetometerXAverage);
            SensorMagXSD.Add(UnsyncedTrack.MagnetometerXSD);
            SensorMagXDelta.Add(UnsyncedTrack.MagnetometerXDelta);
            SensorMagYCount.Add(UnsyncedTrack.MagnetometerYCount);
            SensorMagYMin.Add(UnsyncedTrack.MagnetometerYMin);
            SensorMagYMax.Add(UnsyncedTrack.MagnetometerYMax);
            SensorMagYAverage.Add(UnsyncedTrack.MagnetometerYAverage);
            SensorMagYSD.Add(UnsyncedTrack.MagnetometerYSD);
            SensorMagYDelta.Add(UnsyncedTrack.MagnetometerYDelta);
            SensorMagZCount.Add(UnsyncedTrack.MagnetometerZCount);
            SensorMagZMin.Add(UnsyncedTrack.MagnetometerZMin);
            SensorMagZMax.Add(UnsyncedTrack.MagnetometerZMax);
            SensorMagZAverage.Add(UnsyncedTrack.MagnetometerZAverage);
            SensorMagZSD.Add(UnsyncedTrack.MagnetometerZSD);
            SensorMagZDelta.Add(UnsyncedTrack.MagnetometerZDelta);

            // The track's CompassMegH* values go into the SensorCompassM* columns.
            SensorCompassMCount.Add(UnsyncedTrack.CompassMegHCount);
            SensorCompassMMin.Add(UnsyncedTrack.CompassMegHMin);
            SensorCompassMMax.Add(UnsyncedTrack.CompassMegHMax);
            SensorCompassMAverage.Add(UnsyncedTrack.CompassMegHAverage);
            SensorCompassMSD.Add(UnsyncedTrack.CompassMegHSD);
            SensorCompassMDelta.Add(UnsyncedTrack.CompassMegHDelta);

            // new DateTimeOffset(DateTime) takes its offset from the value's Kind: a Utc value
            // gets a zero offset, while a Local or Unspecified value is treated as local time. For
            // example, a Utc-kind value one second after the Unix epoch is stored as 1000.
            DateUTC.Add(new DateTimeOffset(UnsyncedTrack.DateUTC).ToUnixTimeMilliseconds());
            Course.Add(UnsyncedTrack.Course);
            Velocity.Add(UnsyncedTrack.Velocity);
            MinHeading.Add(UnsyncedTrack.MinHeading);
            MaxHeading.Add(UnsyncedTrack.MaxHeading);
            MeanHeading.Add(UnsyncedTrack.MeanHeading);
            DeltaHeading.Add(UnsyncedTrack.DeltaHeading);
            HeadingCount.Add(UnsyncedTrack.HeadingCount);
            MinVelocity.Add(UnsyncedTrack.MinVelocity);
            MaxVelocity.Add(UnsyncedTrack.MaxVelocity);
            MeanVelocity.Add(UnsyncedTrack.MeanVelocity);
            DeltaVelocity.Add(UnsyncedTrack.DeltaVelocity);
            VelocityCount.Add(UnsyncedTrack.VelocityCount);
            // This is an assignment, not an append, so the swath from the latest track replaces
            // any earlier one.
            MachineSwath = UnsyncedTrack.MachineSwath;
        }

        /// <summary>
        /// Returns a zip archive holding one entry, "sensor.protobuf", that contains this object's
        /// protobuf serialization. trackID is written as the entry comment, so readers can identify
        /// the track without decoding the payload.
        /// </summary>
        public byte[] ExportToZip(string trackID)
        {
            // The value returned by Metrics.LogEvent is discarded, and the export continues
            // regardless of the logging outcome.
            _ = Metrics.LogEvent("ExportToZip Called", null, "ExportToZip");
            var protobufStream = new MemoryStream();
            // Serializes every ProtoMember field, including all accumulated list entries and
            // MachineSwath, into memory.
            Serializer.Serialize(protobufStream, this);
            // The stream is rewound because serializing leaves it positioned at the end; without
            // the seek, the copy below would read nothing and the zip entry would be empty.
            _ = protobufStream.Seek(0, SeekOrigin.Begin);

            MemoryStream compressedStream = new MemoryStream();
      
            var protobufZipStream = new ZipOutputStream(compressedStream);
            // With Zip64 off, the archive uses plain zip headers; this limits the entry to the
            // classic 4 GB zip size range.
            protobufZipStream.UseZip64 = UseZip64.Off;
            // Level 9 is the strongest deflate compression that SharpZipLib offers.
            protobufZipStream.SetLevel(9);

            var entry = new ZipEntry("sensor.protobuf");
            entry.Comment = trackID;
            // The entry timestamp is local time from DateTime.Now, while the payload's DateUTC
            // values are UTC epoch milliseconds.
            entry.DateTime = DateTime.Now;

            // PutNextEntry must come before any data is written, because it emits the local header
            // that the copied bytes belong to.
            protobufZipStream.PutNextEntry(entry);

            // Streams the serialized bytes into the open entry in 4096-byte chunks until the
            // source stream is exhausted.
            StreamUtils.Copy(protobufStream, protobufZipStream, new byte[4096]);

            protobufZipStream.CloseEntry();

            // With IsStreamOwner false, closing the zip stream does not close compressedStream.
            // Finish writes the central directory, without which the bytes would not form a
            // readable archive.
            protobufZipStream.IsStreamOwner = false;
            protobufZipStream.Finish();

            compressedStream.Position = 0;
            
            
            _ = Metrics.LogEvent("ExportToZip Returned", null, "ExportToZip");
            // ToArray copies the full contents of the memory stream into a new array, and the
            // caller receives that copy.
            return compressedStream.ToArray();
         
        }
    }
}
