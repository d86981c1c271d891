/*
 * Represents one note with a geometry, stored as a SQLite row and converted to and from map
 * graphics. One constructor reads a Graphic's attributes and geometry. Another takes each value
 * directly and derives the geometry type from the JSON. The helper methods turn the stored values
 * back into an attribute dictionary and an Esri geometry.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections.Generic;

namespace OpTracker2.Models
{
    public class GeoNotesFeatureModel
    {
        /// <summary>
        /// SQLite Generated primary KEY
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? SQLiteID { get; set; }

        public long OBJECTID { get; set; }

        public string GlobalID { get; set; }

        public string NoteID { get; set; }

        public string NoteType { get; set; }

        public string UserID { get; set; }

        public DateTimeOffset DateUTC { get; set; }

        public string Comment { get; set; }

        public short Deleted { get; set; }

        public string NoteGeometryType { get; set; }

        public string GeometryJson { get; set; }

        public int IsSyned { get; set; }

        /// <summary>
        /// Unboxing casts need the attribute's exact stored type; for example, a Deleted value
        /// boxed as int rather than short throws InvalidCastException. NoteID goes through
        /// Convert.ToString instead, so it accepts any type.
        /// </summary>
        public GeoNotesFeatureModel(Graphic graphic, int synced, long objectID = -1, string globalID = null)
        {
            OBJECTID = objectID;
            GlobalID = globalID;
            NoteType = (string)graphic.Attributes["NoteType"];
            UserID = (string)graphic.Attributes["UserID"];
            DateUTC = (DateTimeOffset)graphic.Attributes["DateUTC"];
            Comment = (string)graphic.Attributes["Comment"];
            NoteID = Convert.ToString(graphic.Attributes["NoteID"]);
            Deleted = (short)graphic.Attributes["Deleted"];
            NoteGeometryType = (string)graphic.Attributes["NoteGeometryType"];
            GeometryJson = graphic.Geometry.ToJson();
            IsSyned = synced;
        }
        public GeoNotesFeatureModel(string globalID, long objectID, string noteType, string userID, DateTimeOffset dateUTC, string comment, string noteID, short deleted, string geometryJson)
        {
            GlobalID = globalID;
            OBJECTID = objectID;
            NoteType = noteType;
            UserID = userID;
            DateUTC = dateUTC;
            Comment = comment;
            NoteID = noteID;
            Deleted = deleted;
            GeometryJson = geometryJson;
            // Parses the JSON only to name its type; for example, polygon JSON gives "Polygon".
            // IsSyned is fixed at 2 here, while the other constructor takes it from its caller.
            NoteGeometryType = Geometry.FromJson(geometryJson).GeometryType.ToString();
            IsSyned = 2;
        }

        public GeoNotesFeatureModel() { }

        /// <summary>
        /// Returns eight entries and leaves out SQLiteID, NoteGeometryType, GeometryJson and
        /// IsSyned. The keys are distinct literals, so Add never hits a duplicate.
        /// </summary>
        public Dictionary<string, object> GetAttributesAsKeyValuePair()
        {

            Dictionary<string, object> attributePairs = new Dictionary<string, object>();
            attributePairs.Add("OBJECTID", OBJECTID);
            attributePairs.Add("GlobalID", GlobalID);
            attributePairs.Add("NoteType", NoteType);
            attributePairs.Add("UserID", UserID);
            attributePairs.Add("DateUTC", DateUTC);
            attributePairs.Add("Comment", Comment);
            attributePairs.Add("NoteID", NoteID);
            attributePairs.Add("Deleted", Deleted);
            return attributePairs;
        }

        /// <summary>
        /// Converts GemetryJson field to an Esri geometry.
        /// </summary>
        /// <returns></returns>
        public Geometry GetGeometryAsGeometry()
        {
            return Geometry.FromJson(GeometryJson);
        }
    }
}
