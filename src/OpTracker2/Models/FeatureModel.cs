using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;
using System.Linq;

namespace OpTracker2.Models
{
    /// <summary>
    /// Generic polymorphic feature that
    /// can capture all mobile feature layers coming
    /// from HQ.
    /// </summary>
    public class FeatureModel
    {
        /// <summary>
        /// SQLite Generated primary KEY
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int SQLiteID { get; set; }

        /// <summary>
        /// Esri geometry of generic feature.  Holds
        /// OBJECTID and polygon shape information.
        /// OBJECTID is packed in as JSON.  Use GetGeometryAsGeometry
        /// method for unpacking the Geometry.
        /// </summary>
        public string GeometryJson { get; set; }
        /// <summary>
        /// Esri Attributes of generic feature.  Serialized as JSON.
        /// </summary>
        public string AttributeJson { get; set; }


        /// <summary>
        /// FK Property to parent feature layer
        /// </summary>
        [ForeignKey(typeof(FeatureLayerModel))]
        public int FeatureLayerModelSQLiteID { get; set; }

        /// <summary>
        /// FK Child from SQLite database
        /// </summary>
        [ManyToOne(CascadeOperations = CascadeOperation.All)]
        public FeatureLayerModel FeatureLayerModel { get; set; }


        /// <summary>
        /// Normal constructor used for most mobile feature layers
        /// </summary>
        /// <param name="feat"></param>
        public FeatureModel(Feature feat)
        {
            // Throws if feat.Geometry is null.
            GeometryJson = feat.Geometry.ToJson();
            AttributeJson = JsonConvert.SerializeObject(feat.Attributes);
        }

        /// <summary>
        /// Constructor used to pre-emptively clip a map layer
        /// for small datasets.  This constructor does clipping on layers
        /// with many features.  A boundary area is calculated
        /// unioned with a 5km buffer to create a spatial area of influence.
        /// All features inside of this spatial area remain in the resulting
        /// FeatureModel.  Features outside are removed.
        /// </summary>
        /// <param name="feat"></param>
        /// <param name="limit"></param>
        public FeatureModel(Feature feat, Geometry limit)
        {
            // Works in Web Mercator, so the 5000 below is in meters.
            SpatialReference spatialReference = new SpatialReference(102100);
            limit = GeometryEngine.Project(limit, spatialReference);
            Envelope limitEnv = limit.Extent;
            // The limit's extent widened by 5000 on each side. For example, an extent 2000 wide
            // becomes 12000 wide. This is a rectangle, not a true buffer of the limit.
            Geometry envelope = new Envelope(limitEnv.XMin - 5000, limitEnv.YMin - 5000,
                                limitEnv.XMax + 5000, limitEnv.YMax + 5000,
                                spatialReference);

            // The stored geometry is the clipped part in Web Mercator, not the feature's original
            // spatial reference. A feature lying fully outside gives an empty geometry, not a
            // skipped feature.
            GeometryJson = GeometryEngine.Intersection(GeometryEngine.Project(feat.Geometry, spatialReference), envelope).ToJson();
            AttributeJson = JsonConvert.SerializeObject(feat.Attributes);
        }

        /// <summary>
        /// Needed for deserialization.
        /// </summary>
        public FeatureModel()
        {

        }

        /// <summary>
        /// Converts AttributeJson to a list of
        /// key value pair.
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, object>> GetAttributesAsKeyValuePair()
        {
            // Assumes AttributeJson holds a flat JSON object; a nested object or array value makes
            // the cast below yield null, and reading .Value then throws.
            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(AttributeJson);

            List<KeyValuePair<string, object>> attributeList = new List<KeyValuePair<string, object>>();

            foreach (var kvp in jsonObject)
            {
                // Unwraps each JValue to its plain CLR value so callers get primitives rather than
                // Json.NET tokens.
                attributeList.Add(new KeyValuePair<string, object>(kvp.Key, (kvp.Value as JValue).Value));
            }
            return attributeList;
        }

        /// <summary>
        /// Converts GemetryJson field to an Esri geometry.
        /// </summary>
        /// <returns></returns>
        public Geometry GetGeometryAsGeometry()
        {
            // Throws or fails if GeometryJson is null or not valid Esri geometry JSON.
            return Geometry.FromJson(GeometryJson);
        }
    }
}
