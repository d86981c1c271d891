// Stands in for the ArcGIS Online feature services: layer info, query, applyEdits and attachments on the
// layers kept in the data folder (services/{Service}/{layerId}.json, attachment content in {layerId}.att/).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpTracker2.Server
{
    public partial class ServerStandIn
    {
        private const double Radius = 6378137;

        private static readonly Regex _condition = new Regex(
            @"\G\s*(?:(LOWER|UPPER)\s*\(\s*(\w+)\s*\)|(\w+))\s*(=|<>|>=|<=|>|<|IN\b)\s*('(?:[^']|'')*'|-?[\d.]+|\((?:'(?:[^']|'')*'|[^')])*\))\s*(?:AND\b|$)",
            RegexOptions.IgnoreCase);

        private JObject Info(JObject layer, int id)
        {
            string geometryType = (string)layer["geometryType"];
            string symbol = geometryType == "esriGeometryPoint" ? "{\"type\":\"esriSMS\",\"style\":\"esriSMSCircle\",\"color\":[230,0,0,255],\"size\":6}"
                : geometryType == "esriGeometryPolyline" ? "{\"type\":\"esriSLS\",\"style\":\"esriSLSSolid\",\"color\":[0,90,230,255],\"width\":2}"
                : "{\"type\":\"esriSFS\",\"style\":\"esriSFSSolid\",\"color\":[0,0,0,0],\"outline\":{\"type\":\"esriSLS\",\"style\":\"esriSLSSolid\",\"color\":[230,0,0,255],\"width\":2}}";
            // hasAttachments and capabilities are fixed here for every layer, whereas a real
            // feature layer reports the settings it was published with.
            return new JObject
            {
                ["id"] = id,
                ["name"] = layer["name"],
                ["type"] = "Feature Layer",
                ["geometryType"] = geometryType,
                ["objectIdField"] = FieldOfType(layer, "OID"),
                ["globalIdField"] = FieldOfType(layer, "GlobalID") ?? "",
                ["maxRecordCount"] = layer["maxRecordCount"] ?? 2000,
                ["hasAttachments"] = true,
                ["capabilities"] = "Create,Delete,Query,Update,Editing",
                ["fields"] = Fields(layer, "*"),
                ["drawingInfo"] = layer["drawingInfo"] ?? JObject.Parse("{\"renderer\":{\"type\":\"simple\",\"symbol\":" + symbol + "},\"transparency\":0}")
            };
        }

        /// <summary>
        /// Only where, geometry, inSR, returnCountOnly, orderByFields, resultRecordCount, outSR,
        /// outFields and returnGeometry are read; query parameters of the ArcGIS service such as
        /// resultOffset, returnIdsOnly, spatialRel and outStatistics are ignored, so paging by
        /// resultOffset returns the first page again.
        /// </summary>
        private JObject Query(JObject layer, NameValueCollection p)
        {
            int layerSr = (int?)layer["wkid"] ?? 4326;
            List<Func<JObject, bool>> conditions = Where(p["where"]);
            List<JObject> features = layer["features"].Children<JObject>().Where(f => conditions.All(c => c(f))).ToList();
            if (!string.IsNullOrEmpty(p["geometry"]))
            {
                JObject envelope = JObject.Parse(p["geometry"]);
                double[] box = Box(Project(envelope, Wkid((string)envelope["spatialReference"]?["wkid"] ?? p["inSR"]) ?? layerSr, 102100));
                // Unlike the real service, which tests the actual geometries with the requested
                // spatialRel, a feature passes here whenever its bounding box overlaps the
                // bounding box of the query geometry, so a diagonal line whose box overlaps an
                // envelope can match without crossing it.
                features = features.Where(f => f["geometry"] is JObject g && Intersects(Box(Project(g, layerSr, 102100)), box)).ToList();
            }
            if (p["returnCountOnly"] == "true")
            {
                return new JObject { ["count"] = features.Count };
            }
            IOrderedEnumerable<JObject> ordered = null;
            foreach (string part in (p["orderByFields"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] words = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool descending = words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                Func<JObject, JValue> key = f => (JValue)Attribute(f, words[0]) ?? JValue.CreateNull();
                ordered = ordered == null ? (descending ? features.OrderByDescending(key) : features.OrderBy(key)) : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            features = ordered?.ToList() ?? features;
            int max = (int?)layer["maxRecordCount"] ?? 2000;
            int count = Math.Min(int.Parse(p["resultRecordCount"] ?? max.ToString()), max);
            int outSr = Wkid(p["outSR"]) ?? layerSr;
            string outFields = p["outFields"] ?? "*";
            JArray fields = Fields(layer, outFields);
            JArray answerFeatures = new JArray();
            foreach (JObject f in features.Take(count))
            {
                JObject attributes = new JObject(((JObject)f["attributes"]).Properties().Where(a => fields.Any(x => (string)x["name"] == a.Name)));
                JObject feature = new JObject { ["attributes"] = attributes };
                if (p["returnGeometry"] != "false" && f["geometry"] is JObject g)
                {
                    feature["geometry"] = Project(g, layerSr, outSr);
                }
                answerFeatures.Add(feature);
            }
            JObject answer = new JObject
            {
                ["objectIdFieldName"] = FieldOfType(layer, "OID"),
                ["globalIdFieldName"] = FieldOfType(layer, "GlobalID") ?? "",
                ["geometryType"] = layer["geometryType"],
                ["spatialReference"] = new JObject { ["wkid"] = outSr, ["latestWkid"] = outSr == 102100 ? 3857 : outSr },
                ["fields"] = fields,
                ["features"] = answerFeatures
            };
            // A query paged by resultRecordCount always tells whether more features remain (false on the last page);
            // otherwise the flag is present only when the limit cut the answer short.
            if (features.Count > count || p["resultRecordCount"] != null)
            {
                answer["exceededTransferLimit"] = features.Count > count;
            }
            return answer;
        }

        private JObject ApplyEdits(JObject layer, string key, NameValueCollection p)
        {
            string oid = FieldOfType(layer, "OID");
            string gid = FieldOfType(layer, "GlobalID");
            JArray features = (JArray)layer["features"];
            JArray before = (JArray)features.DeepClone();
            JArray adds = new JArray();
            JArray updates = new JArray();
            JArray deletes = new JArray();
            foreach (JObject add in JArray.Parse(p["adds"] ?? "[]").Children<JObject>())
            {
                long id = Next(layer, "nextId", features.Select(f => (long)f["attributes"][oid]));
                JObject attributes = new JObject { [oid] = id };
                attributes.Merge(Clean(layer, add["attributes"] as JObject));
                if (gid != null)
                {
                    attributes[gid] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                }
                JObject feature = new JObject { ["attributes"] = attributes };
                if (add["geometry"] is JObject g)
                {
                    feature["geometry"] = ToLayer(layer, g);
                }
                features.Add(feature);
                adds.Add(Result(id, gid == null ? null : attributes[gid]));
            }
            foreach (JObject update in JArray.Parse(p["updates"] ?? "[]").Children<JObject>())
            {
                long id = (long)((JObject)update["attributes"]).GetValue(oid, StringComparison.OrdinalIgnoreCase);
                JObject feature = Find(layer, id);
                if (feature == null)
                {
                    updates.Add(Failure(id));
                    continue;
                }
                foreach (JProperty a in Clean(layer, (JObject)update["attributes"]).Properties())
                {
                    feature["attributes"][a.Name] = a.Value;
                }
                if (update["geometry"] is JObject g)
                {
                    feature["geometry"] = ToLayer(layer, g);
                }
                updates.Add(Result(id, gid == null ? null : feature["attributes"][gid]));
            }
            List<long> deleted = (p["deletes"] ?? "").Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            foreach (long id in deleted)
            {
                JObject feature = Find(layer, id);
                feature?.Remove();
                deletes.Add(feature == null ? Failure(id) : Result(id, gid == null ? null : feature["attributes"][gid]));
            }
            JObject answer = new JObject { ["addResults"] = adds, ["updateResults"] = updates, ["deleteResults"] = deletes };
            List<JObject> results = adds.Concat(updates).Concat(deletes).Cast<JObject>().ToList();
            if (results.Any(r => !(bool)r["success"]) && p["rollbackOnFailure"] != "false")
            {
                layer["features"] = before;
                foreach (JObject r in results.Where(r => (bool)r["success"]))
                {
                    r["success"] = false;
                    r["error"] = new JObject { ["code"] = 1000, ["description"] = "Rolled back: another edit failed." };
                }
                return answer;
            }
            JArray attachments = Attachments(layer);
            foreach (JObject a in attachments.Children<JObject>().Where(a => deleted.Contains((long)a["parentObjectId"])).ToList())
            {
                File.Delete(AttachmentPath(key, (long)a["id"]));
                a.Remove();
            }
            Save(key);
            return answer;
        }

        private JObject AddAttachment(JObject layer, string key, long objectId, string[] file)
        {
            if (Find(layer, objectId) == null)
            {
                return Error(404, "Feature not found.");
            }
            JArray attachments = Attachments(layer);
            long id = Next(layer, "nextAttachmentId", attachments.Select(a => (long)a["id"]));
            string globalId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            byte[] data = Encoding.Latin1.GetBytes(file[2]);
            attachments.Add(new JObject { ["id"] = id, ["parentObjectId"] = objectId, ["globalId"] = globalId, ["name"] = file[0], ["contentType"] = file[1], ["size"] = data.Length });
            Directory.CreateDirectory(Path.GetDirectoryName(AttachmentPath(key, id)));
            File.WriteAllBytes(AttachmentPath(key, id), data);
            Save(key);
            return new JObject { ["addAttachmentResult"] = new JObject { ["objectId"] = id, ["globalId"] = globalId, ["success"] = true } };
        }

        private JObject Attachments(JObject layer, long objectId)
        {
            if (Find(layer, objectId) == null)
            {
                return Error(404, "Feature not found.");
            }
            return new JObject { ["attachmentInfos"] = new JArray(Attachments(layer).Where(a => (long)a["parentObjectId"] == objectId)) };
        }

        private static JArray Attachments(JObject layer) => (JArray)(layer["attachments"] ??= new JArray());

        private string AttachmentPath(string key, long id) => Path.Combine(_data, "services", key + ".att", id.ToString());

        private void Save(string key)
        {
            File.WriteAllText(Path.Combine(_data, "services", key + ".json"), _layers[key].ToString(Formatting.None));
        }

        private static long Next(JObject layer, string counter, IEnumerable<long> used)
        {
            long id = Math.Max((long?)layer[counter] ?? 1, used.DefaultIfEmpty(0).Max() + 1);
            layer[counter] = id + 1;
            return id;
        }

        private static JObject Find(JObject layer, long id)
        {
            string oid = FieldOfType(layer, "OID");
            return layer["features"].Children<JObject>().FirstOrDefault(f => (long)f["attributes"][oid] == id);
        }

        private static JObject Result(long id, JToken globalId) => new JObject { ["objectId"] = id, ["globalId"] = globalId, ["success"] = true };

        private static JObject Failure(long id) => new JObject { ["objectId"] = id, ["success"] = false, ["error"] = new JObject { ["code"] = 1019, ["description"] = "Object is missing." } };

        /// <summary>The given attributes that are fields of the layer, under the layer's spelling, without the object and global ids.</summary>
        private static JObject Clean(JObject layer, JObject attributes)
        {
            JObject clean = new JObject();
            foreach (JProperty f in ((JObject)layer["fields"]).Properties().Where(f => (string)f.Value != "OID" && (string)f.Value != "GlobalID"))
            {
                JToken value = attributes?.GetValue(f.Name, StringComparison.OrdinalIgnoreCase);
                if (value != null)
                {
                    clean[f.Name] = value;
                }
            }
            return clean;
        }

        private static JObject ToLayer(JObject layer, JObject geometry)
        {
            int layerSr = (int?)layer["wkid"] ?? 4326;
            JObject stored = Project(geometry, Wkid((string)geometry["spatialReference"]?["wkid"]) ?? layerSr, layerSr);
            stored.Remove("spatialReference");
            return stored;
        }

        private static string FieldOfType(JObject layer, string type) => ((JObject)layer["fields"]).Properties().FirstOrDefault(f => (string)f.Value == type)?.Name;

        /// <summary>Layer fields are stored as name → short type ("String"); answered as ArcGIS field objects.</summary>
        private static JArray Fields(JObject layer, string outFields)
        {
            string[] wanted = outFields.Split(',').Select(x => x.Trim()).ToArray();
            JArray fields = new JArray();
            foreach (JProperty f in ((JObject)layer["fields"]).Properties().Where(f => outFields == "*" || wanted.Contains(f.Name, StringComparer.OrdinalIgnoreCase)))
            {
                JObject field = new JObject { ["name"] = f.Name, ["type"] = "esriFieldType" + f.Value, ["alias"] = f.Name };
                if ((string)f.Value == "String")
                {
                    field["length"] = 255;
                }
                fields.Add(field);
            }
            return fields;
        }

        private static JToken Attribute(JObject feature, string name) => ((JObject)feature["attributes"]).GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>Conditions joined by AND: [LOWER|UPPER(]field[)] op value, op one of = &lt;&gt; &gt; &gt;= &lt; &lt;= IN; a number on the left (1=1) stands for itself.</summary>
        private static List<Func<JObject, bool>> Where(string where)
        {
            List<Func<JObject, bool>> conditions = new List<Func<JObject, bool>>();
            string text = string.IsNullOrWhiteSpace(where) ? "1=1" : where.Trim();
            for (int position = 0; position < text.Length;)
            {
                Match m = _condition.Match(text, position);
                if (!m.Success)
                {
                    // The ArcGIS where clause accepts SQL such as OR, LIKE, IS NULL and NOT; here
                    // any of them fails to match the pattern and throws, which Handle answers as
                    // error 400.
                    throw new FormatException("Invalid where clause: " + where);
                }
                position = m.Index + m.Length;
                string function = m.Groups[1].Value.ToUpperInvariant();
                string field = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                string op = m.Groups[4].Value.ToUpperInvariant();
                List<JValue> values = Regex.Matches(m.Groups[5].Value, @"'((?:[^']|'')*)'|(-?[\d.]+)")
                    .Select(v => v.Groups[1].Success ? new JValue(v.Groups[1].Value.Replace("''", "'")) : new JValue(double.Parse(v.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();
                conditions.Add(f =>
                {
                    JValue left = double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? new JValue(number) : (JValue)Attribute(f, field) ?? JValue.CreateNull();
                    if (function != "" && left.Type != JTokenType.Null)
                    {
                        left = new JValue(function == "LOWER" ? ((string)left).ToLowerInvariant() : ((string)left).ToUpperInvariant());
                    }
                    int c = left.CompareTo(values[0]);
                    return op == "=" ? c == 0 : op == "<>" ? c != 0 : op == ">" ? c > 0 : op == ">=" ? c >= 0 : op == "<" ? c < 0 : op == "<=" ? c <= 0 : values.Any(v => left.CompareTo(v) == 0);
                });
            }
            return conditions;
        }

        private static int? Wkid(string sr)
        {
            if (string.IsNullOrEmpty(sr))
            {
                return null;
            }
            int wkid = sr.StartsWith("{") ? (int)JObject.Parse(sr)["wkid"] : int.Parse(sr);
            return wkid == 3857 || wkid == 102113 || wkid == 900913 ? 102100 : wkid;
        }

        /// <summary>A copy of the Esri JSON geometry projected between WGS84 (4326) and Web Mercator (102100).</summary>
        private static JObject Project(JObject geometry, int from, int to)
        {
            JObject copy = (JObject)geometry.DeepClone();
            if (from != to)
            {
                // Only WGS84 and Web Mercator are handled: when from and to differ, the forward
                // Mercator formula runs if to is 102100 and the inverse one otherwise, so any
                // other wkid is treated as one of these two, whereas a real service projects
                // between any systems it supports.
                Walk(copy, (x, y) => to == 102100
                    ? new[] { Radius * x * Math.PI / 180, Radius * Math.Log(Math.Tan(Math.PI / 4 + y * Math.PI / 360)) }
                    : new[] { x / Radius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI });
                if (copy["spatialReference"] != null)
                {
                    copy["spatialReference"] = new JObject { ["wkid"] = to };
                }
            }
            return copy;
        }

        /// <summary>Replaces each x/y pair of the geometry (point, envelope, multipoint, paths, rings) by map(x, y).</summary>
        private static void Walk(JToken geometry, Func<double, double, double[]> map)
        {
            if (geometry is JArray array)
            {
                if (array.Count > 1 && (array[0].Type == JTokenType.Float || array[0].Type == JTokenType.Integer))
                {
                    double[] xy = map((double)array[0], (double)array[1]);
                    array[0] = xy[0];
                    array[1] = xy[1];
                    return;
                }
                foreach (JToken child in array)
                {
                    Walk(child, map);
                }
            }
            else if (geometry is JObject o)
            {
                foreach (string suffix in new[] { "", "min", "max" })
                {
                    if (o["x" + suffix] is JValue x && x.Type != JTokenType.Null)
                    {
                        double[] xy = map((double)x, (double)o["y" + suffix]);
                        o["x" + suffix] = xy[0];
                        o["y" + suffix] = xy[1];
                    }
                }
                foreach (string part in new[] { "points", "paths", "rings" })
                {
                    if (o[part] != null)
                    {
                        Walk(o[part], map);
                    }
                }
            }
        }

        private static double[] Box(JObject geometry)
        {
            double[] box = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            Walk(geometry.DeepClone(), (x, y) =>
            {
                box = new[] { Math.Min(box[0], x), Math.Min(box[1], y), Math.Max(box[2], x), Math.Max(box[3], y) };
                return new[] { x, y };
            });
            return box;
        }

        private static bool Intersects(double[] a, double[] b) => a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];
    }
}
