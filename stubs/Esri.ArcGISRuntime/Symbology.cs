// Stands in for the ArcGIS Runtime 100.x symbology API (Esri.ArcGISRuntime.Symbology): symbols and renderers hold
// their data and round-trip Esri JSON (esriSMS/esriSLS/esriSFS; simple, uniqueValue, classBreaks renderers;
// other kinds are kept as their JSON). Nothing is drawn: a swatch is a blank image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Symbology
{
    /// <summary>
    /// Reading keeps only the keys that these classes write back. On esriSMS JSON, for example,
    /// angle, xoffset and yoffset are dropped, although the library's marker symbols carry an angle
    /// and offsets.
    /// </summary>
    public enum SimpleMarkerSymbolStyle
    {
        Circle, Cross, Diamond, Square, Triangle, X
    }

    public enum SimpleLineSymbolStyle
    {
        Dash, DashDot, DashDotDot, Dot, Null, Solid
    }

    public enum SimpleFillSymbolStyle
    {
        BackwardDiagonal, Cross, DiagonalCross, ForwardDiagonal, Horizontal, Null, Solid, Vertical
    }

    public abstract class Symbol
    {
        public static Symbol FromJson(string json)
        {
            return Read(JObject.Parse(json));
        }

        public string ToJson()
        {
            return ToJObject().ToString(Formatting.None);
        }

        /// <summary>
        /// width, height, screenScale and backgroundColor are all ignored and the image is always
        /// the blank one, whereas the library draws the symbol into a swatch of the requested size.
        /// </summary>
        public Task<RuntimeImage> CreateSwatchAsync(int width, int height, float screenScale, Color backgroundColor)
        {
            return Task.FromResult(new RuntimeImage());
        }

        internal abstract JObject ToJObject();

        internal static Symbol Read(JToken json)
        {
            if (json == null || json.Type != JTokenType.Object)
            {
                return null;
            }
            switch ((string)json["type"])
            {
                case "esriSMS":
                    return new SimpleMarkerSymbol { Color = ReadColor(json["color"]), Style = Style<SimpleMarkerSymbolStyle>(json["style"], "esriSMS"), Size = (double?)json["size"] ?? 8, Outline = Read(json["outline"]) as SimpleLineSymbol };
                case "esriSLS":
                    return new SimpleLineSymbol { Color = ReadColor(json["color"]), Style = Style<SimpleLineSymbolStyle>(json["style"], "esriSLS"), Width = (double?)json["width"] ?? 1 };
                case "esriSFS":
                    return new SimpleFillSymbol { Color = ReadColor(json["color"]), Style = Style<SimpleFillSymbolStyle>(json["style"], "esriSFS"), Outline = Read(json["outline"]) as SimpleLineSymbol };
                default:
                    return new JsonSymbol((JObject)json);
            }
        }

        internal static JToken Write(Symbol symbol)
        {
            return symbol == null ? JValue.CreateNull() : symbol.ToJObject();
        }

        internal static JToken WriteColor(Color color)
        {
            return color.IsEmpty ? JValue.CreateNull() : new JArray(color.R, color.G, color.B, color.A);
        }

        private static Color ReadColor(JToken color)
        {
            return color is JArray c ? Color.FromArgb(c.Count > 3 ? (int)c[3] : 255, (int)c[0], (int)c[1], (int)c[2]) : Color.Empty;
        }

        private static T Style<T>(JToken style, string prefix) where T : struct
        {
            return Enum.TryParse(((string)style)?.Replace(prefix, ""), out T value) ? value : default(T);
        }

        private class JsonSymbol : Symbol
        {
            private readonly JObject _json;

            internal JsonSymbol(JObject json)
            {
                _json = json;
            }

            internal override JObject ToJObject()
            {
                return _json;
            }
        }
    }

    public class SimpleMarkerSymbol : Symbol
    {
        public Color Color { get; set; }

        public SimpleMarkerSymbolStyle Style { get; set; }

        public double Size { get; set; } = 8;

        public SimpleLineSymbol Outline { get; set; }

        internal override JObject ToJObject()
        {
            return new JObject { ["type"] = "esriSMS", ["style"] = "esriSMS" + Style, ["color"] = WriteColor(Color), ["size"] = Size, ["outline"] = Write(Outline) };
        }
    }

    public class SimpleLineSymbol : Symbol
    {
        public Color Color { get; set; }

        public SimpleLineSymbolStyle Style { get; set; } = SimpleLineSymbolStyle.Solid;

        public double Width { get; set; } = 1;

        internal override JObject ToJObject()
        {
            return new JObject { ["type"] = "esriSLS", ["style"] = "esriSLS" + Style, ["color"] = WriteColor(Color), ["width"] = Width };
        }
    }

    public class SimpleFillSymbol : Symbol
    {
        public Color Color { get; set; }

        public SimpleFillSymbolStyle Style { get; set; } = SimpleFillSymbolStyle.Solid;

        public SimpleLineSymbol Outline { get; set; }

        internal override JObject ToJObject()
        {
            return new JObject { ["type"] = "esriSFS", ["style"] = "esriSFS" + Style, ["color"] = WriteColor(Color), ["outline"] = Write(Outline) };
        }
    }

    public abstract class Renderer
    {
        public static Renderer FromJson(string json)
        {
            JObject renderer = JObject.Parse(json);
            switch ((string)renderer["type"])
            {
                case "simple":
                    return new SimpleRenderer(Symbol.Read(renderer["symbol"]));
                case "uniqueValue":
                    string delimiter = (string)renderer["fieldDelimiter"] ?? ",";
                    UniqueValueRenderer unique = new UniqueValueRenderer { DefaultSymbol = Symbol.Read(renderer["defaultSymbol"]), DefaultLabel = (string)renderer["defaultLabel"] };
                    foreach (string field in new[] { "field1", "field2", "field3" }.Select(f => (string)renderer[f]).Where(f => !string.IsNullOrEmpty(f)))
                    {
                        unique.FieldNames.Add(field);
                    }
                    foreach (JToken info in renderer["uniqueValueInfos"] ?? new JArray())
                    {
                        string value = (string)info["value"] ?? "";
                        unique.UniqueValues.Add(new UniqueValue
                        {
                            Label = (string)info["label"],
                            Symbol = Symbol.Read(info["symbol"]),
                            Values = (unique.FieldNames.Count > 1 ? value.Split(new[] { delimiter }, StringSplitOptions.None) : new[] { value }).Cast<object>().ToList()
                        });
                    }
                    return unique;
                case "classBreaks":
                    ClassBreaksRenderer breaks = new ClassBreaksRenderer { FieldName = (string)renderer["field"], MinValue = (double?)renderer["minValue"] ?? 0, DefaultSymbol = Symbol.Read(renderer["defaultSymbol"]), DefaultLabel = (string)renderer["defaultLabel"] };
                    double min = breaks.MinValue;
                    foreach (JToken info in renderer["classBreakInfos"] ?? new JArray())
                    {
                        ClassBreak classBreak = new ClassBreak { Label = (string)info["label"], Symbol = Symbol.Read(info["symbol"]), MinValue = (double?)info["classMinValue"] ?? min, MaxValue = (double)info["classMaxValue"] };
                        breaks.ClassBreaks.Add(classBreak);
                        min = classBreak.MaxValue;
                    }
                    return breaks;
                default:
                    return new JsonRenderer(renderer);
            }
        }

        public string ToJson()
        {
            return ToJObject().ToString(Formatting.None);
        }

        internal abstract JObject ToJObject();

        private class JsonRenderer : Renderer
        {
            private readonly JObject _json;

            internal JsonRenderer(JObject json)
            {
                _json = json;
            }

            internal override JObject ToJObject()
            {
                return _json;
            }
        }
    }

    public class SimpleRenderer : Renderer
    {
        public SimpleRenderer()
        {
        }

        public SimpleRenderer(Symbol symbol)
        {
            Symbol = symbol;
        }

        public Symbol Symbol { get; set; }

        internal override JObject ToJObject()
        {
            return new JObject { ["type"] = "simple", ["symbol"] = Symbol.Write(Symbol) };
        }
    }

    public class UniqueValueRenderer : Renderer
    {
        public IList<string> FieldNames { get; } = new List<string>();

        public Symbol DefaultSymbol { get; set; }

        public string DefaultLabel { get; set; }

        public IList<UniqueValue> UniqueValues { get; } = new List<UniqueValue>();

        internal override JObject ToJObject()
        {
            JObject json = new JObject { ["type"] = "uniqueValue", ["fieldDelimiter"] = ",", ["defaultSymbol"] = Symbol.Write(DefaultSymbol), ["defaultLabel"] = DefaultLabel };
            for (int i = 0; i < FieldNames.Count; i++)
            {
                json["field" + (i + 1)] = FieldNames[i];
            }
            json["uniqueValueInfos"] = new JArray(UniqueValues.Select(v => new JObject { ["value"] = string.Join(",", v.Values), ["label"] = v.Label, ["symbol"] = Symbol.Write(v.Symbol) }));
            return json;
        }
    }

    public class UniqueValue
    {
        public string Label { get; set; }

        public Symbol Symbol { get; set; }

        public IList<object> Values { get; set; } = new List<object>();
    }

    public class ClassBreaksRenderer : Renderer
    {
        public string FieldName { get; set; }

        public double MinValue { get; set; }

        public Symbol DefaultSymbol { get; set; }

        public string DefaultLabel { get; set; }

        public IList<ClassBreak> ClassBreaks { get; } = new List<ClassBreak>();

        internal override JObject ToJObject()
        {
            return new JObject
            {
                ["type"] = "classBreaks",
                ["field"] = FieldName,
                ["minValue"] = MinValue,
                ["defaultSymbol"] = Symbol.Write(DefaultSymbol),
                ["defaultLabel"] = DefaultLabel,
                ["classBreakInfos"] = new JArray(ClassBreaks.Select(b => new JObject { ["classMinValue"] = b.MinValue, ["classMaxValue"] = b.MaxValue, ["label"] = b.Label, ["symbol"] = Symbol.Write(b.Symbol) }))
            };
        }
    }

    public class ClassBreak
    {
        public string Label { get; set; }

        public Symbol Symbol { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }
    }
}
