// Stands in for the ArcGIS Runtime 100.x mapping API (Esri.ArcGISRuntime.Mapping): the map, basemap, layers (incl.
// tiled layers over local tile packages), viewpoint and label definitions hold their data; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Mapping
{
    using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;

    public class Map
    {
        public Map()
        {
        }

        public Map(Basemap basemap)
        {
            Basemap = basemap;
        }

        public Basemap Basemap { get; set; }

        public LayerCollection OperationalLayers { get; } = new LayerCollection();

        public Viewpoint InitialViewpoint { get; set; }
    }

    public class Basemap
    {
        public LayerCollection BaseLayers { get; } = new LayerCollection();
    }

    public class LayerCollection : ObservableCollection<Layer>
    {
    }

    public abstract class Layer
    {
        public string Name { get; set; }

        public bool IsVisible { get; set; } = true;

        public double Opacity { get; set; } = 1;

        public virtual Task LoadAsync()
        {
            // Loading does nothing in this stub and never fails, unlike ArcGIS Runtime, where
            // LoadAsync loads the layer's metadata and a layer can end in a failed load state.
            return Task.CompletedTask;
        }
    }

    public class FeatureLayer : Layer
    {
        public FeatureLayer(FeatureTable featureTable)
        {
            FeatureTable = featureTable;
        }

        public FeatureTable FeatureTable { get; }

        public IList<LabelDefinition> LabelDefinitions { get; } = new List<LabelDefinition>();

        /// <summary>
        /// Loads the table and takes the labels from its layer info (drawingInfo.labelingInfo).
        /// </summary>
        public override async Task LoadAsync()
        {
            await FeatureTable.LoadAsync();
            JToken labels = (FeatureTable as ServiceFeatureTable)?.LayerInfo["drawingInfo"]?["labelingInfo"];
            LabelDefinitions.Clear();
            foreach (JToken label in labels?.Where(l => l is JObject) ?? Enumerable.Empty<JToken>())
            {
                LabelDefinitions.Add(LabelDefinition.FromJson(label.ToString()));
            }
        }
    }

    public class TileCache
    {
        public TileCache(string path)
        {
            // Only the path is kept: the package is never opened or checked here, unlike ArcGIS
            // Runtime, where the tile cache loads and reads the package file.
            Path = path;
        }

        public string Path { get; }
    }

    public class VectorTileCache
    {
        public VectorTileCache(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ArcGISTiledLayer : Layer
    {
        public ArcGISTiledLayer(TileCache tileCache)
        {
            TileCache = tileCache;
        }

        public TileCache TileCache { get; }
    }

    public class ArcGISVectorTiledLayer : Layer
    {
        public ArcGISVectorTiledLayer(VectorTileCache vectorTileCache)
        {
            VectorTileCache = vectorTileCache;
        }

        public VectorTileCache VectorTileCache { get; }
    }

    public class LabelDefinition
    {
        private readonly JObject _json;

        private LabelDefinition(JObject json)
        {
            _json = json;
        }

        public static LabelDefinition FromJson(string json)
        {
            return new LabelDefinition(JObject.Parse(json));
        }

        public string ToJson()
        {
            return _json.ToString(Formatting.None);
        }
    }

    public class Viewpoint
    {
        public Viewpoint(Geometry targetGeometry)
        {
            TargetGeometry = targetGeometry;
        }

        public Geometry TargetGeometry { get; }
    }
}
