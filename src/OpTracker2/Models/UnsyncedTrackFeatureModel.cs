/*
 * Holds one track point that has not yet been synced, stored as a sqlite-net table row: position,
 * user and track identifiers, date and time, course and velocity summaries, and six summary values
 * for each sensor channel. The long constructor fills every column from double inputs, narrowing
 * them to float, and copies the machine swath from the app settings when the point is created. For
 * export, the position becomes an ArcGIS MapPoint through GetGeometryAsGeometry. A subset of the
 * scalar columns comes back as a name-to-value dictionary from GetAttributesAsKeyValuePair. The
 * sensor summaries, the two count columns and the swath are stored but are not part of that
 * dictionary.
 */
using System;
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Serilog;
using SQLite;
namespace OpTracker2.Models
{
    /// <summary>
    /// sqlite-net maps each public property to a column of the same name, so renaming or retyping a
    /// property changes the table layout that existing stored rows must match.
    /// </summary>
    public class UnsyncedTrackFeatureModel
    {
        
        /// <summary>
        /// SQLite assigns this key when the row is inserted, and sqlite-net writes it back into the
        /// property after Insert. Leave it at 0 on new points so that each insert gets a fresh key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int SQLiteID { get; set; }
        /// <summary>
        /// X, Y and Z stay double, unlike the measurements below, and pass unchanged into the
        /// MapPoint built by GetGeometryAsGeometry.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string UserID { get; set; }
        public string TrackID { get; set; }
        public int PointIndex { get; set; }
        /// <summary>
        /// The date and the time are kept in separate columns. TimeUTC is stored exactly as the
        /// caller's text and is never parsed here, while DateUTC is converted to local time on
        /// export.
        /// </summary>
        public DateTime DateUTC { get; set; }
        public string TimeUTC { get; set; }
        /// <summary>
        /// These summaries are float columns even though the constructor receives doubles, so they
        /// keep only about seven significant digits.
        /// </summary>
        public float Course { get; set; }
        public float Velocity { get; set; }
        public float MinHeading { get; set; }
        public float MaxHeading { get; set; }
        public float MeanHeading { get; set; }
        public float DeltaHeading { get; set; }
        /// <summary>
        /// HeadingCount and VelocityCount are stored but left out of the exported attribute
        /// dictionary.
        /// </summary>
        public int HeadingCount { get; set; }
        public float MinVelocity { get; set; }
        public float MaxVelocity { get; set; }
        public float MeanVelocity { get; set; }
        public float DeltaVelocity { get; set; }
        public int VelocityCount { get; set; }
        /// <summary>
        /// Each sensor axis uses the same six columns: Count, Min, Max, Average, SD and Delta. All
        /// of them are nullable, so a column can hold NULL. A new sensor axis needs all six
        /// properties, six constructor parameters and six assignments, kept in the same order.
        /// </summary>
        public int? AccelerometerXCount { get; set; }
        public float? AccelerometerXMin { get; set; }
        public float? AccelerometerXMax { get; set; }
        public float? AccelerometerXAverage { get; set; }
        public float? AccelerometerXSD { get; set; }
        public float? AccelerometerXDelta { get; set; }
        public int? AccelerometerYCount { get; set; }
        public float? AccelerometerYMin { get; set; }
        public float? AccelerometerYMax { get; set; }
        public float? AccelerometerYAverage { get; set; }
        public float? AccelerometerYSD { get; set; }
        public float? AccelerometerYDelta { get; set; }
        public int? AccelerometerZCount { get; set; }
        public float? AccelerometerZMin { get; set; }
        public float? AccelerometerZMax { get; set; }
        public float? AccelerometerZAverage { get; set; }
        public float? AccelerometerZSD { get; set; }
        public float? AccelerometerZDelta { get; set; }
        public int? GyroscopeXCount { get; set; }
        public float? GyroscopeXMin { get; set; }
        public float? GyroscopeXMax { get; set; }
        public float? GyroscopeXAverage { get; set; }
        public float? GyroscopeXSD { get; set; }
        public float? GyroscopeXDelta { get; set; }
        public int? GyroscopeYCount { get; set; }
        public float? GyroscopeYMin { get; set; }
        public float? GyroscopeYMax { get; set; }
        public float? GyroscopeYAverage { get; set; }
        public float? GyroscopeYSD { get; set; }
        public float? GyroscopeYDelta { get; set; }
        public int? GyroscopeZCount { get; set; }
        public float? GyroscopeZMin { get; set; }
        public float? GyroscopeZMax { get; set; }
        public float? GyroscopeZAverage { get; set; }
        public float? GyroscopeZSD { get; set; }
        public float? GyroscopeZDelta { get; set; }
        public int? MagnetometerXCount { get; set; }
        public float? MagnetometerXMin { get; set; }
        public float? MagnetometerXMax { get; set; }
        public float? MagnetometerXAverage { get; set; }
        public float? MagnetometerXSD { get; set; }
        public float? MagnetometerXDelta { get; set; }
        public int? MagnetometerYCount { get; set; }
        public float? MagnetometerYMin { get; set; }
        public float? MagnetometerYMax { get; set; }
        public float? MagnetometerYAverage { get; set; }
        public float? MagnetometerYSD { get; set; }
        public float? MagnetometerYDelta { get; set; }
        public int? MagnetometerZCount { get; set; }
        public float? MagnetometerZMin { get; set; }
        public float? MagnetometerZMax { get; set; }
        public float? MagnetometerZAverage { get; set; }
        public float? MagnetometerZSD { get; set; }
        public float? MagnetometerZDelta { get; set; }
        /// <summary>
        /// The CompassMegH group follows the same six-column layout as the sensor axes above, but
        /// for a single channel instead of X, Y and Z.
        /// </summary>
        public int? CompassMegHCount { get; set; }
        public float? CompassMegHMin { get; set; }
        public float? CompassMegHMax { get; set; }
        public float? CompassMegHAverage { get; set; }
        public float? CompassMegHSD { get; set; }
        public float? CompassMegHDelta { get; set; }
        /// <summary>
        /// The default of -1 stays in place only for objects built with the parameterless
        /// constructor and never given a value afterwards. The full constructor overwrites it from
        /// the settings, and rows read from the database get their stored value.
        /// </summary>
        public float MachineSwath { get; set; } = -1;
        /// <summary>
        /// sqlite-net builds objects through this parameterless constructor when it reads rows,
        /// then sets each property from its column. Removing it would stop queries on this table
        /// from working.
        /// </summary>
        public UnsyncedTrackFeatureModel() { }
        /// <summary>
        /// The parameters follow the property order exactly, and several neighbouring parameters
        /// share a type. Swapping two arguments, such as inputMinHeading and inputMaxHeading,
        /// therefore compiles without error and silently stores the values in the wrong columns.
        /// </summary>
        public UnsyncedTrackFeatureModel(double inputX, double inputY, 
                                    double inputZ, string inputUserID,
                                    string inputTrackID, int inputPointIndex,
                                    DateTime inputDate,
                                    string inputTime, double inputCourse, 
                                    double inputVelocity, double inputMinHeading, 
                                    double inputMaxHeading, double inputMeanHeading, 
                                    double inputDeltaHeading, int inputHeadingCount, 
                                    double inputMinVelocity, double inputMaxVelocity, 
                                    double inputMeanVelocity, double inputDeltaVelocity, 
                                    int inputVelocityCount, int? inputAccelerometerXCount, 
                                    double? inputAccelerometerXMin, 
                                    double? inputAccelerometerXMax, 
                                    double? inputAccelerometerXAverage, 
                                    double? inputAccelerometerXSD, 
                                    double? inputAccelerometerXDelta, 
                                    int? inputAccelerometerYCount, 
                                    double? inputAccelerometerYMin, 
                                    double? inputAccelerometerYMax, 
                                    double? inputAccelerometerYAverage, 
                                    double? inputAccelerometerYSD, 
                                    double? inputAccelerometerYDelta, 
                                    int? inputAccelerometerZCount, 
                                    double? inputAccelerometerZMin, 
                                    double? inputAccelerometerZMax, 
                                    double? inputAccelerometerZAverage, 
                                    double? inputAccelerometerZSD, 
                                    double? inputAccelerometerZDelta, 
                                    int? inputGyroscopeXCount, 
                                    double? inputGyroscopeXMin, 
                                    double? inputGyroscopeXMax,
                                    double? inputGyroscopeXAverage, 
                                    double? inputGyroscopeXSD, 
                                    double? inputGyroscopeXDelta, 
                                    int? inputGyroscopeYCount, 
                                    double? inputGyroscopeYMin, 
                                    double? inputGyroscopeYMax, 
                                    double? inputGyroscopeYAverage, 
                                    double? inputGyroscopeYSD, 
                                    double? inputGyroscopeYDelta, 
                                    int? inputGyroscopeZCount, 
                                    double? inputGyroscopeZMin, 
                                    double? inputGyroscopeZMax, 
                                    double? inputGyroscopeZAverage, 
                                    double? inputGyroscopeZSD, 
                                    double? inputGyroscopeZDelta, 
                                    int? inputMagnetometerXCount, 
                                    double? inputMagnetometerXMin, 
                                    double? inputMagnetometerXMax, 
                                    double? inputMagnetometerXAverage, 
                                    double? inputMagnetometerXSD, 
                                    double? inputMagnetometerXDelta, 
                                    int? inputMagnetometerYCount, 
                                    double? inputMagnetometerYMin, 
                                    double? inputMagnetometerYMax, 
                                    double? inputMagnetometerYAverage, 
                                    double? inputMagnetometerYSD, 
                                    double? inputMagnetometerYDelta, 
                                    int? inputMagnetometerZCount, 
                                    double? inputMagnetometerZMin, 
                                    double? inputMagnetometerZMax, 
                                    double? inputMagnetometerZAverage, 
                                    double? inputMagnetometerZSD, 
                                    double? inputMagnetometerZDelta, 
                                    int? inputCompassMegHCount, 
                                    double? inputCompassMegHMin, 
                                    double? inputCompassMegHMax, 
                                    double? inputCompassMegHAverage, 
                                    double? inputCompassMegHSD, 
                                    double? inputCompassMegHDelta)
        {
            // Position, identifiers, PointIndex and the date are copied without conversion or
            // validation, so null identifiers are stored as NULL.
            X = inputX;
            Y = inputY;
            Z = inputZ;
            UserID = inputUserID;
            TrackID = inputTrackID;
            PointIndex = inputPointIndex;
            DateUTC = inputDate;
            TimeUTC = inputTime;
            // The explicit cast narrows double to float and rounds to the nearest representable
            // value. For example, a velocity of 12.3456789 becomes about 12.345679, and 0.1 is
            // stored as 0.100000001490116.
            Course = (float)inputCourse;
            Velocity = (float)inputVelocity;
            MinHeading = (float)inputMinHeading;
            MaxHeading = (float)inputMaxHeading;
            MeanHeading = (float)inputMeanHeading;
            DeltaHeading = (float)inputDeltaHeading;
            // The count parameters are plain int, so heading and velocity counts can never be
            // NULL, unlike the sensor counts.
            HeadingCount = inputHeadingCount;
            MinVelocity = (float)inputMinVelocity;
            MaxVelocity = (float)inputMaxVelocity;
            MeanVelocity = (float)inputMeanVelocity;
            DeltaVelocity = (float)inputDeltaVelocity;
            VelocityCount = inputVelocityCount;
            // Sensor counts are assigned directly and keep their nullable int value. The five
            // float statistics beside each count go through Convert.ToSingle, which narrows them
            // to single precision.
            AccelerometerXCount = inputAccelerometerXCount;
            AccelerometerXMin = Convert.ToSingle(inputAccelerometerXMin);
            AccelerometerXMax = Convert.ToSingle(inputAccelerometerXMax);
            AccelerometerXAverage = Convert.ToSingle(inputAccelerometerXAverage);
            AccelerometerXSD = Convert.ToSingle(inputAccelerometerXSD);
            AccelerometerXDelta = Convert.ToSingle(inputAccelerometerXDelta);
            AccelerometerYCount = inputAccelerometerYCount;
            AccelerometerYMin = Convert.ToSingle(inputAccelerometerYMin);
            AccelerometerYMax = Convert.ToSingle(inputAccelerometerYMax);
            AccelerometerYAverage = Convert.ToSingle(inputAccelerometerYAverage);
            AccelerometerYSD = Convert.ToSingle(inputAccelerometerYSD);
            AccelerometerYDelta = Convert.ToSingle(inputAccelerometerYDelta);
            AccelerometerZCount = inputAccelerometerZCount;
            AccelerometerZMin = Convert.ToSingle(inputAccelerometerZMin);
            AccelerometerZMax = Convert.ToSingle(inputAccelerometerZMax);
            AccelerometerZAverage = Convert.ToSingle(inputAccelerometerZAverage);
            AccelerometerZSD = Convert.ToSingle(inputAccelerometerZSD);
            AccelerometerZDelta = Convert.ToSingle(inputAccelerometerZDelta);
            GyroscopeXCount = inputGyroscopeXCount;
            GyroscopeXMin = Convert.ToSingle(inputGyroscopeXMin);
            GyroscopeXMax = Convert.ToSingle(inputGyroscopeXMax);
            GyroscopeXAverage = Convert.ToSingle(inputGyroscopeXAverage);
            GyroscopeXSD = Convert.ToSingle(inputGyroscopeXSD);
            GyroscopeXDelta = Convert.ToSingle(inputGyroscopeXDelta);
            GyroscopeYCount = inputGyroscopeYCount;
            GyroscopeYMin = Convert.ToSingle(inputGyroscopeYMin);
            GyroscopeYMax = Convert.ToSingle(inputGyroscopeYMax);
            GyroscopeYAverage = Convert.ToSingle(inputGyroscopeYAverage);
            GyroscopeYSD = Convert.ToSingle(inputGyroscopeYSD);
            GyroscopeYDelta = Convert.ToSingle(inputGyroscopeYDelta);
            GyroscopeZCount = inputGyroscopeZCount;
            GyroscopeZMin = Convert.ToSingle(inputGyroscopeZMin);
            GyroscopeZMax = Convert.ToSingle(inputGyroscopeZMax);
            GyroscopeZAverage = Convert.ToSingle(inputGyroscopeZAverage);
            GyroscopeZSD = Convert.ToSingle(inputGyroscopeZSD);
            GyroscopeZDelta = Convert.ToSingle(inputGyroscopeZDelta);
            MagnetometerXCount = inputMagnetometerXCount;
            MagnetometerXMin = Convert.ToSingle(inputMagnetometerXMin);
            MagnetometerXMax = Convert.ToSingle(inputMagnetometerXMax);
            MagnetometerXAverage = Convert.ToSingle(inputMagnetometerXAverage);
            MagnetometerXSD = Convert.ToSingle(inputMagnetometerXSD);
            MagnetometerXDelta = Convert.ToSingle(inputMagnetometerXDelta);
            MagnetometerYCount = inputMagnetometerYCount;
            MagnetometerYMin = Convert.ToSingle(inputMagnetometerYMin);
            MagnetometerYMax = Convert.ToSingle(inputMagnetometerYMax);
            MagnetometerYAverage = Convert.ToSingle(inputMagnetometerYAverage);
            MagnetometerYSD = Convert.ToSingle(inputMagnetometerYSD);
            MagnetometerYDelta = Convert.ToSingle(inputMagnetometerYDelta);
            MagnetometerZCount = inputMagnetometerZCount;
            MagnetometerZMin = Convert.ToSingle(inputMagnetometerZMin);
            MagnetometerZMax = Convert.ToSingle(inputMagnetometerZMax);
            MagnetometerZAverage = Convert.ToSingle(inputMagnetometerZAverage);
            MagnetometerZSD = Convert.ToSingle(inputMagnetometerZSD);
            MagnetometerZDelta = Convert.ToSingle(inputMagnetometerZDelta);
            CompassMegHCount = inputCompassMegHCount;
            CompassMegHMin = Convert.ToSingle(inputCompassMegHMin);
            CompassMegHMax = Convert.ToSingle(inputCompassMegHMax);
            CompassMegHAverage = Convert.ToSingle(inputCompassMegHAverage);
            CompassMegHSD = Convert.ToSingle(inputCompassMegHSD);
            CompassMegHDelta = Convert.ToSingle(inputCompassMegHDelta);
            // The swath is read from the AppModel singleton when the point is created, so this
            // constructor can only run after AppModel.Instance and its Settings exist. Later
            // changes to the setting do not alter points already created or stored.
            MachineSwath = Convert.ToSingle(AppModel.Instance.Settings.MACHINE_SWATH);
        }
        /// <summary>
        /// Builds a new dictionary on every call, with 15 entries whose keys spell the property
        /// names exactly. It excludes X, Y and Z, which travel separately as geometry, and also
        /// excludes SQLiteID, the two counts, every sensor column and MachineSwath.
        /// </summary>
        public Dictionary<String, Object> GetAttributesAsKeyValuePair()
        {
            // Dictionary.Add throws on a repeated key, so each key added below must stay distinct.
            Dictionary<String, Object> AttributesDict = new Dictionary<string, object>();
            AttributesDict.Add("UserID", UserID);
            AttributesDict.Add("TrackID", TrackID);
            AttributesDict.Add("PointIndex", PointIndex);
            // The value under the DateUTC key is converted to local time. A Utc or Unspecified
            // date of 12:00 on a device at UTC+2 is exported as 14:00, while a date already of
            // Local kind is returned unchanged. TimeUTC is exported as stored, so the two entries
            // can describe different clocks.
            AttributesDict.Add("DateUTC", DateUTC.ToLocalTime());
            AttributesDict.Add("TimeUTC", TimeUTC);
            // The float values are boxed as float, not double, so a consumer that casts an entry
            // must unbox it as float.
            AttributesDict.Add("Course", Course);
            AttributesDict.Add("Velocity", Velocity);
            AttributesDict.Add("MinHeading", MinHeading);
            AttributesDict.Add("MaxHeading", MaxHeading);
            AttributesDict.Add("MeanHeading", MeanHeading);
            AttributesDict.Add("DeltaHeading", DeltaHeading);
            AttributesDict.Add("MinVelocity", MinVelocity);
            AttributesDict.Add("MaxVelocity", MaxVelocity);
            AttributesDict.Add("MeanVelocity", MeanVelocity);
            AttributesDict.Add("DeltaVelocity", DeltaVelocity);

            // Callers receive their own dictionary, so changing it does not affect this object.
            return AttributesDict;
        }
        /// <summary>
        /// Builds a new three-dimensional point from the stored X, Y and Z on each call. The
        /// MapPoint(x, y, z) constructor sets no spatial reference, so whatever consumes the point
        /// decides how the coordinates are read.
        /// </summary>
        public Geometry GetGeometryAsGeometry()
        {
            return new MapPoint(X, Y, Z);
        }
    }
}
