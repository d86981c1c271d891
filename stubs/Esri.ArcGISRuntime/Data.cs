// Stands in for the ArcGIS Runtime 100.x data API (Esri.ArcGISRuntime.Data): features and a ServiceFeatureTable
// that speaks the feature-service REST calls (layer info, query, applyEdits, addAttachment) to the URL it is given,
// keeping adds, updates and attachments as local edits until ApplyEditsAsync.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Data
{
    using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;

    public enum QueryFeatureFields
    {
        IdsOnly, Minimum, LoadAll
    }

    public class Feature
    {
        internal Feature(FeatureTable featureTable, IDictionary<string, object> attributes, Geometry geometry)
        {
            FeatureTable = featureTable;
            Attributes = attributes;
            Geometry = geometry;
        }

        public FeatureTable FeatureTable { get; }

        /// <summary>
        /// Field names match without regard to case, as ArcGIS field names do.
        /// </summary>
        public IDictionary<string, object> Attributes { get; }

        public Geometry Geometry { get; set; }
    }

    public class ArcGISFeature : Feature
    {
        internal ArcGISFeature(ServiceFeatureTable table, IDictionary<string, object> attributes, Geometry geometry) : base(table, attributes, geometry)
        {
        }

        public bool CanEditAttachments => ((ServiceFeatureTable)FeatureTable).HasAttachments;

        /// <summary>
        /// Kept as a local edit; ApplyEditsAsync sends it once the feature has its object id.
        /// </summary>
        public Task AddAttachmentAsync(string name, string contentType, byte[] data)
        {
            ((ServiceFeatureTable)FeatureTable).Attachments.Add((this, name, contentType, data));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Queried features already hold all their fields.
        /// </summary>
        public Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        public void SetAttributeValue(string fieldName, object value)
        {
            Attributes[fieldName] = value;
        }
    }

    public abstract class FeatureTable
    {
        public GeometryType GeometryType { get; protected set; }

        public abstract Task LoadAsync();
    }

    public class ServiceFeatureTable : FeatureTable
    {
        private readonly List<Feature> _adds = new List<Feature>();
        private readonly List<Feature> _updates = new List<Feature>();
        private Dictionary<string, string> _fieldTypes = new Dictionary<string, string>();

        public ServiceFeatureTable(Uri uri)
        {
            Source = uri;
        }

        public Uri Source { get; }

        public string ObjectIdField { get; private set; }

        internal JObject LayerInfo { get; private set; }

        internal bool HasAttachments { get; private set; }

        internal List<(ArcGISFeature Feature, string Name, string ContentType, byte[] Data)> Attachments { get; } = new List<(ArcGISFeature, string, string, byte[])>();

        private string Url => Source.AbsoluteUri.TrimEnd('/');

        /// <summary>
        /// Reads the layer info once: geometry type, object id field, fields and whether it takes attachments.
        /// </summary>
        public override async Task LoadAsync()
        {
            if (LayerInfo != null)
            {
                return;
            }
            JObject info = await Rest.GetAsync(Url, new Dictionary<string, string>());
            GeometryType = Enum.TryParse(((string)info["geometryType"])?.Replace("esriGeometry", ""), out GeometryType type) ? type : GeometryType.Unknown;
            ObjectIdField = (string)info["objectIdField"];
            HasAttachments = (bool?)info["hasAttachments"] == true;
            _fieldTypes = FieldTypes(info["fields"]);
            LayerInfo = info;
        }

        public Feature CreateFeature(IEnumerable<KeyValuePair<string, object>> attributes, Geometry geometry)
        {
            return new ArcGISFeature(this, attributes.ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase), geometry);
        }

        public Task AddFeatureAsync(Feature feature)
        {
            _adds.Add(feature);
            return Task.CompletedTask;
        }

        public Task AddFeaturesAsync(IEnumerable<Feature> features)
        {
            _adds.AddRange(features);
            return Task.CompletedTask;
        }

        public Task UpdateFeaturesAsync(IEnumerable<Feature> features)
        {
            _updates.AddRange(features);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the adds and updates in one applyEdits call, gives each added feature its new object id, then sends
        /// the attachments of features that have one. One result per add, update and attachment.
        /// </summary>
        public async Task<IReadOnlyList<EditResult>> ApplyEditsAsync()
        {
            await LoadAsync();
            List<EditResult> results = new List<EditResult>();
            if (_adds.Count + _updates.Count > 0)
            {
                JObject answer = await Rest.PostAsync(Url + "/applyEdits", new Dictionary<string, string>
                {
                    ["adds"] = new JArray(_adds.Select(ToJson)).ToString(Formatting.None),
                    ["updates"] = new JArray(_updates.Select(ToJson)).ToString(Formatting.None),
                    ["rollbackOnFailure"] = "true"
                });
                List<EditResult> added = answer["addResults"]?.Select(Result).ToList() ?? new List<EditResult>();
                for (int i = 0; i < added.Count && i < _adds.Count; i++)
                {
                    if (!added[i].CompletedWithErrors)
                    {
                        _adds[i].Attributes[ObjectIdField] = added[i].ObjectId;
                    }
                }
                results.AddRange(added);
                results.AddRange(answer["updateResults"]?.Select(Result) ?? Enumerable.Empty<EditResult>());
            }
            foreach (var attachment in Attachments)
            {
                long objectId = attachment.Feature.Attributes.TryGetValue(ObjectIdField, out object id) ? Convert.ToInt64(id) : 0;
                if (objectId > 0)
                {
                    JObject answer = await Rest.PostAsync(Url + "/" + objectId + "/addAttachment", new Dictionary<string, string>(), attachment.Name, attachment.ContentType, attachment.Data);
                    results.Add(Result(answer["addAttachmentResult"]));
                }
            }
            _adds.Clear();
            _updates.Clear();
            Attachments.Clear();
            return results;
        }

        public Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters)
        {
            return QueryFeaturesAsync(parameters, QueryFeatureFields.LoadAll);
        }

        /// <summary>
        /// Always asks for all fields; dates come back as DateTimeOffset, numbers as the field's type.
        /// </summary>
        public async Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters, QueryFeatureFields queryFeatureFields)
        {
            await LoadAsync();
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                ["where"] = string.IsNullOrWhiteSpace(parameters.WhereClause) ? "1=1" : parameters.WhereClause,
                ["outFields"] = "*",
                ["returnGeometry"] = parameters.ReturnGeometry ? "true" : "false"
            };
            if (parameters.Geometry != null)
            {
                query["geometry"] = parameters.Geometry.ToJson();
                query["geometryType"] = "esriGeometry" + parameters.Geometry.GeometryType;
                query["spatialRel"] = "esriSpatialRelIntersects";
                if (parameters.Geometry.SpatialReference != null)
                {
                    query["inSR"] = parameters.Geometry.SpatialReference.Wkid.ToString();
                }
            }
            if (parameters.OutSpatialReference != null)
            {
                query["outSR"] = parameters.OutSpatialReference.Wkid.ToString();
            }
            if (parameters.MaxFeatures > 0)
            {
                query["resultRecordCount"] = parameters.MaxFeatures.ToString();
            }
            JObject answer = await Rest.PostAsync(Url + "/query", query);
            SpatialReference sr = SpatialReference.FromJson(answer["spatialReference"], null);
            Dictionary<string, string> types = answer["fields"] != null ? FieldTypes(answer["fields"]) : _fieldTypes;
            return new FeatureQueryResult(answer["features"].Select(f => (Feature)new ArcGISFeature(this,
                ((JObject)f["attributes"]).Properties().ToDictionary(a => a.Name, a => Read(a.Value, types.TryGetValue(a.Name, out string t) ? t : null), StringComparer.OrdinalIgnoreCase),
                f["geometry"] is JObject g ? Geometry.FromJson(g, sr) : null)).ToList());
        }

        private static Dictionary<string, string> FieldTypes(JToken fields)
        {
            return fields?.ToDictionary(f => (string)f["name"], f => (string)f["type"]) ?? new Dictionary<string, string>();
        }

        private static object Read(JToken value, string fieldType)
        {
            if (value.Type == JTokenType.Null)
            {
                return null;
            }
            switch (fieldType)
            {
                case "esriFieldTypeDate": return DateTimeOffset.FromUnixTimeMilliseconds((long)value);
                case "esriFieldTypeOID": return (long)value;
                case "esriFieldTypeInteger": return (int)value;
                case "esriFieldTypeSmallInteger": return (short)value;
                case "esriFieldTypeSingle": return (float)value;
                case "esriFieldTypeDouble": return (double)value;
                default: return ((JValue)value).Value;
            }
        }

        private static JObject ToJson(Feature feature)
        {
            JObject json = new JObject { ["attributes"] = new JObject(feature.Attributes.Select(a => new JProperty(a.Key, Write(a.Value)))) };
            if (feature.Geometry != null)
            {
                json["geometry"] = feature.Geometry.ToJObject();
            }
            return json;
        }

        private static JToken Write(object value)
        {
            return value is DateTimeOffset offset ? offset.ToUnixTimeMilliseconds()
                : value is DateTime time ? new DateTimeOffset(time).ToUnixTimeMilliseconds()
                : value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        private static EditResult Result(JToken result)
        {
            JToken error = result["error"];
            return new EditResult((long?)result["objectId"] ?? -1, (bool?)result["success"] == true ? null : new Exception((string)(error?["description"] ?? error?["message"]) ?? "The edit failed."));
        }
    }

    /// <summary>
    /// The stub's QueryParameters has only these five settings. ArcGIS Runtime's QueryParameters
    /// also has SpatialRelationship, ObjectIds and OrderByFields. Because this class has no
    /// SpatialRelationship, QueryFeaturesAsync always filters by geometry with intersects.
    /// </summary>
    public class QueryParameters
    {
        public string WhereClause { get; set; }

        public bool ReturnGeometry { get; set; } = true;

        public Geometry Geometry { get; set; }

        public SpatialReference OutSpatialReference { get; set; }

        public int MaxFeatures { get; set; }
    }

    public class FeatureQueryResult : IEnumerable<Feature>
    {
        private readonly List<Feature> _features;

        internal FeatureQueryResult(List<Feature> features)
        {
            _features = features;
        }

        public IEnumerator<Feature> GetEnumerator()
        {
            return _features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EditResult
    {
        internal EditResult(long objectId, Exception error)
        {
            ObjectId = objectId;
            Error = error;
        }

        public long ObjectId { get; }

        public Exception Error { get; }

        public bool CompletedWithErrors => Error != null;

        public override string ToString()
        {
            return "ObjectId: " + ObjectId + ", CompletedWithErrors: " + CompletedWithErrors + (Error == null ? "" : ", Error: " + Error.Message);
        }
    }
}
