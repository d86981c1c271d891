using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpTracker2.Models
{
    /// <summary>
    /// One map layer and its features, stored through SQLite-net with cascading child FeatureModel
    /// rows.
    /// </summary>
    public class FeatureLayerModel
    {
        /// <summary>
        /// SQLite Generated primary KEY
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int SQLiteID { get; set; }

        /// <summary>
        /// Should always be OBJECTID.  It is the main
        /// identifier of a given feature.  Many methods
        /// assume that OBJECTID is the identifier.  This
        /// field may be removed in the future.
        /// </summary>
        public string ObjectIdField { get; set; }
        /// <summary>
        /// Should match tilepack name.
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// Current opacity of layer.  Maybe removed
        /// if layers will always be created with default
        /// opacity, as opposed to variable opacity
        /// </summary>
        public double Opacity { get; set; }

        /// <summary>
        /// Default renderer setting in json format.  Created
        /// by layer when layer was loaded.
        /// </summary>
        public string RendererJson { get; set; }

        /// <summary>
        /// Default label renderer setting in json format.
        /// Created by layer when layer was loaded.
        /// </summary>
        public string LabelJson { get; set; }

        /// <summary>
        /// Rendering order value
        /// YES needs to play in above Boundary 
        /// NO played in below Boundary
        /// </summary>
        public bool AboveBoundary { get; set; }

        /// <summary>
        /// Collection of generic Esri features.  Represents
        /// all of the features in a given layer. Includes Boundary.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<FeatureModel> FeatureModels { get; set; } = new List<FeatureModel>();

        /// <summary>
        /// Creates empty feature layer model with layerName
        /// </summary>
        /// <param name="layerName"></param>
        public FeatureLayerModel(string layerName)
        {
            // FeatureModels keeps its empty-list initializer; only the name is set here.
            LayerName = layerName;
        }

        /// <summary>
        /// Needed for deserialization
        /// </summary>
        public FeatureLayerModel()
        {

        }
        /// <summary>
        /// Creates the current buffered extent option in the setting page.
        /// The default buffer operation plays outset.
        /// </summary>
        /// <param name="bufferDistance"></param>
        /// <returns></returns>
        public Envelope GetBufferedExtent(double bufferDistance)
        {
            // Throws when FeatureModels is empty, because index 0 is read without a count check.
            Geometry singleGeometry = FeatureModels[0].GetGeometryAsGeometry();
            // Merges every feature geometry into one so the buffer covers the whole layer. With n
            // features this makes n-1 Union calls.
            for (int i = 1; i < FeatureModels.Count; ++i)
            {
                singleGeometry = GeometryEngine.Union(singleGeometry, FeatureModels[i].GetGeometryAsGeometry());
            }

            // Geodesic buffer in meters. For example, a bufferDistance of 100 pushes every edge
            // outward by about 100 m before the extent is taken. NaN for the max deviation lets
            // the engine choose its own value.
            Geometry bufferedGeometry = GeometryEngine.BufferGeodetic(singleGeometry, bufferDistance, LinearUnits.Meters, Double.NaN, GeodeticCurveType.Geodesic);

            // Returns only the bounding envelope of the buffered shape, not the shape itself.
            return bufferedGeometry.Extent;
        }
    }
}
