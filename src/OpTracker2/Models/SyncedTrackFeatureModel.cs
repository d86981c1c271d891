/*
 * A plain SQLite row: SQLite fills the key on insert, the empty constructor serves table reads,
 * and the other constructor sets every remaining column.
 */
using System;
using SQLite;

namespace OpTracker2.Models
{
    /// <summary>
    /// One track point downloaded from the block's tracks service; X and Y are Web Mercator.
    /// </summary>
    public class SyncedTrackFeatureModel
    {
        /// <summary>
        /// Local key only; OBJECTID holds the service's own id, so the two can differ.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int SQLiteID { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public long OBJECTID { get; set; }
        public string TrackID { get; set; }
        public int PointIndex { get; set; }
        public string UserID { get; set; }
        public DateTime DateUTC { get; set; }

        /// <summary>
        /// sqlite-net builds rows through a parameterless constructor when it reads the table.
        /// </summary>
        public SyncedTrackFeatureModel() { }

        public SyncedTrackFeatureModel(double x, double y, long objectID, string trackID, int pointIndex, string userID, DateTime dateTimeUTC)
        {
            X = x;
            Y = y;
            OBJECTID = objectID;
            TrackID = trackID;
            PointIndex = pointIndex;
            UserID = userID;
            DateUTC = dateTimeUTC;
        }
    }
}
