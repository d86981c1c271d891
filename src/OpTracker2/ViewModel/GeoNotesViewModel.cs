/*
 * Holds the map-side state for geo notes. There are three graphics overlays, one each for points,
 * polylines and polygons. They start hidden and share one color kept in the app settings. There
 * are also bindable values for the note being shown (GeoNote*) and for the note being entered or
 * edited (NewNote*). LoadGeoNotes fills the overlays from stored feature models, and CreateGraphic
 * builds an unsaved graphic from the new-note values. SaveOrUpdateAttribute copies the entered
 * values onto GeoNoteGraphic, raises the block's unsynced count and writes the note to the local
 * database. The visibility and color setters act on the overlays the constructor creates.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using OpTracker2.Enums;
using OpTracker2.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace OpTracker2.ViewModel
{
    using Beldalor = global::Beldalor;
    public class GeoNotesViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// GeoNoteID and GeoNoteGeometryType are plain auto-properties that raise no
        /// PropertyChanged, so a binding to them does not refresh when they change.
        /// </summary>
        public string GeoNoteID { get; set; }

        public GeometryType GeoNoteGeometryType { get; set; }

        private GraphicsOverlay _geoNotesPointGraphicsOverlay;
        private GraphicsOverlay _geoNotesLineGraphicsOverlay;
        private GraphicsOverlay _geoNotesPolygonGraphicsOverlay;

        private BlockDetailsModel _blockDetails;

        private string _geoNoteType = string.Empty;
        /// <summary>
        /// Author and date are captured once, when the view model is built: the user name from
        /// settings and the local time formatted to the minute. Later saves refresh the date but
        /// never the author.
        /// </summary>
        private string _geoNoteAuthor = AppModel.Instance.Settings.USER_NAME;
        private string _geoNoteDate = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");
        private string _geoNoteComment = string.Empty;

        private bool _geoNotesInfoIsShowing;
        private Graphic _geoNoteGraphic;

        /// <summary>
        /// The NewNote* values hold what the user is entering. CreateGraphic reads the type and
        /// comment fields directly, and SaveOrUpdateAttribute reads them through the properties and
        /// copies them into the GeoNote* display values.
        /// </summary>
        private string _newNoteType = string.Empty;
        private string _newNoteAuthor = string.Empty;
        private string _newNoteDate = string.Empty;
        private string _newNoteComment = string.Empty;

        private Geometry _newNoteGeometry;

        private GeoNotesMode _geoNotesMode;

        private bool _geoNotesSaveButtonEnabled;
        private bool _geoNotesEditButtonEnabled;

        private bool _geoNotesIsVisible;

        /// <summary>
        /// Passed unchanged into GeoNotesFeatureModel by SaveOrUpdateAttribute along with the
        /// graphic.
        /// </summary>
        private int _geoNotesCurrentStatus;

        // Reference to a list of GeoNotes types for TypePicker item source.
        private List<string> _geoNoteTypes;

        public System.Collections.Generic.List<string> GeoNotesTypeNames
        {
            get
            {
                // Each read builds a fresh list, sorts it with the default string comparer and
                // replaces _geoNoteTypes. Any change a caller makes to a returned list is lost on
                // the next read.
                _geoNoteTypes = new List<string>() { "Nest", "Unmarked Water", "Type 3", "Other", "Water Crossing", "Addition", "Deletion", "Retention", "Log Pile", "Pinkline", "Road Washout", "Oil Spill", "Legacy Tree", "Compaction", "Skidder Trail" };
                _geoNoteTypes.Sort();
                return _geoNoteTypes;
            }
        }

        public BlockDetailsModel BlockDetails
        {
            get
            {
                return _blockDetails;
            }
            set
            {
                // Must be set before SaveOrUpdateAttribute runs, which increments this model's
                // unsynced count and passes it to the local save.
                _blockDetails = value;
                OnPropertyChanged("BlockDetails");
            }
        }

        public string GeoNoteType
        {
            get => _geoNoteType;
            set
            {
                _geoNoteType = value;
                OnPropertyChanged("GeoNoteType");
            }
        }
        public string GeoNoteAuthor
        {
            get => _geoNoteAuthor;
            set
            {
                _geoNoteAuthor = value;
                OnPropertyChanged("GeoNoteAuthor");
            }
        }
        public string GeoNoteDate
        {
            get => _geoNoteDate;
            set
            {
                _geoNoteDate = value;
                OnPropertyChanged("GeoNoteDate");
            }
        }
        public string GeoNoteComment
        {
            get => _geoNoteComment;
            set
            {
                _geoNoteComment = value;
                OnPropertyChanged("GeoNoteComment");
            }
        }

        /// <summary>
        /// The note currently shown or edited. SaveOrUpdateAttribute rewrites its attributes and
        /// UpdateSelectedSymbolColor marks it selected.
        /// </summary>
        public Graphic GeoNoteGraphic
        {
            get => _geoNoteGraphic;
            set
            {
                _geoNoteGraphic = value;
                OnPropertyChanged("GeoNoteGraphic");

            }
        }

        public bool GeoNotesInfoIsShowing
        {
            get => _geoNotesInfoIsShowing;
            set
            {
                _geoNotesInfoIsShowing = value;
                OnPropertyChanged("GeoNotesInfoIsShowing");
            }
        }

        public string NewNoteType
        {
            get => _newNoteType;
            set
            {
                _newNoteType = value;
                OnPropertyChanged("NewNoteType");
            }
        }
        public string NewNoteAuthor
        {
            get => _newNoteAuthor;
            set
            {
                _newNoteAuthor = value;
                OnPropertyChanged("NewNoteAuthor");
            }
        }
        public string NewNoteDate
        {
            get => _newNoteDate;
            set
            {
                _newNoteDate = value;
                OnPropertyChanged("NewNoteDate");
            }
        }
        public string NewNoteComment
        {
            get => _newNoteComment;
            set
            {
                _newNoteComment = value;
                OnPropertyChanged("NewNoteComment");
            }
        }

        public Geometry NewNoteGeometry
        {
            get => _newNoteGeometry;
            set
            {
                _newNoteGeometry = value;
                OnPropertyChanged("NewNoteGeometry");
            }
        }

        public bool GeoNotesIsVisible
        {
            get => _geoNotesIsVisible;
            set
            {
                _geoNotesIsVisible = value;
                // One flag drives all three overlays, so points, lines and polygons are always
                // shown or hidden together.
                _geoNotesPointGraphicsOverlay.IsVisible = _geoNotesIsVisible;
                _geoNotesLineGraphicsOverlay.IsVisible = _geoNotesIsVisible;
                _geoNotesPolygonGraphicsOverlay.IsVisible = _geoNotesIsVisible;
                OnPropertyChanged("GeoNotesIsVisible");
            }
        }

        public bool GeoNotesSaveButtonEnabled
        {
            get => _geoNotesSaveButtonEnabled;
            set
            {
                _geoNotesSaveButtonEnabled = value;
                OnPropertyChanged("GeoNotesSaveButtonEnabled");
            }
        }
        public bool GeoNotesEditButtonEnabled
        {
            get => _geoNotesEditButtonEnabled;
            set
            {
                _geoNotesEditButtonEnabled = value;
                OnPropertyChanged("GeoNotesEditButtonEnabled");
            }
        }

        public GraphicsOverlay GeoNotesPointGraphicsOverlay
        {
            get => _geoNotesPointGraphicsOverlay;
            set
            {
                _geoNotesPointGraphicsOverlay = value;
                OnPropertyChanged("GeoNotesPointGraphicsOverlay");
            }
        }
        public GraphicsOverlay GeoNotesLineGraphicsOverlay
        {
            get => _geoNotesLineGraphicsOverlay;
            set
            {
                _geoNotesLineGraphicsOverlay = value;
                OnPropertyChanged("GeoNotesLineGraphicsOverlay");
            }
        }
        public GraphicsOverlay GeoNotesPolygonGraphicsOverlay
        {
            get => _geoNotesPolygonGraphicsOverlay;
            set
            {
                _geoNotesPolygonGraphicsOverlay = value;
                OnPropertyChanged("GeoNotesPolygonGraphicsOverlay");
            }
        }

        // Make a Color from the hex value string from the settings file.
        public Color GeoNoteSymbolColor
        {
            get
            {
                // Parses the hex string from settings on every read, so the color always follows
                // the stored value.
                return Color.FromHex(AppModel.Instance.Settings.GEONOTES_COLOR);
            }
            set
            {
                // The color is stored as hex and the settings saved first, then pushed into each
                // overlay's renderer symbol. The casts match the SimpleRenderer with marker, line
                // and fill symbols built in the constructor, so every graphic already drawn takes
                // the new color.
                AppModel.Instance.Settings.GEONOTES_COLOR = value.ToHex();
                AppModel.Instance.SaveSettings();

                ((GeoNotesPointGraphicsOverlay.Renderer as SimpleRenderer).Symbol as SimpleMarkerSymbol).Color = (System.Drawing.Color)value;
                ((GeoNotesLineGraphicsOverlay.Renderer as SimpleRenderer).Symbol as SimpleLineSymbol).Color = (System.Drawing.Color)value;
                ((GeoNotesPolygonGraphicsOverlay.Renderer as SimpleRenderer).Symbol as SimpleFillSymbol).Color = (System.Drawing.Color)value;

                OnPropertyChanged("GeoNoteSymbolColor");
            }
        }

        public GeoNotesMode GeoNotesMode
        {
            get => _geoNotesMode;
            set
            {
                _geoNotesMode = value;
                OnPropertyChanged("GeoNotesMode");
            }
        }

        public int GeoNotesCurrentStatus
        {
            get => _geoNotesCurrentStatus;
            set
            {
                _geoNotesCurrentStatus = value;
                OnPropertyChanged("GeoNotesCurrentStatus");
            }
        }

        private void OnPropertyChanged(string propertyName = null)
        {
            // The null-conditional invoke makes a change with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public GeoNotesViewModel()
        {
            // Instantiate the GeoNotes graphics overlays and their symbols.
            _geoNotesPointGraphicsOverlay = new GraphicsOverlay();
            _geoNotesPointGraphicsOverlay.Renderer = new SimpleRenderer(new SimpleMarkerSymbol()
            {
                Color = (System.Drawing.Color)GeoNoteSymbolColor,
                Style = SimpleMarkerSymbolStyle.Circle,
                Size = 15
            });
            // The "activeColor" app resource becomes the selection color, which shows when
            // UpdateSelectedSymbolColor marks a graphic selected.
            _geoNotesPointGraphicsOverlay.SelectionColor = (System.Drawing.Color)(Color)Application.Current.Resources["activeColor"];
            
            // Overlays start hidden and only appear once GeoNotesIsVisible is set to true.
            _geoNotesPointGraphicsOverlay.IsVisible = false;

            _geoNotesLineGraphicsOverlay = new GraphicsOverlay();
            _geoNotesLineGraphicsOverlay.Renderer = new SimpleRenderer(new SimpleLineSymbol()
            {
                Color = (System.Drawing.Color)GeoNoteSymbolColor,
                Style = SimpleLineSymbolStyle.Solid,
                Width = 6
            });
            _geoNotesLineGraphicsOverlay.SelectionColor = (System.Drawing.Color)(Color)Application.Current.Resources["activeColor"];

            _geoNotesLineGraphicsOverlay.IsVisible = false;

            _geoNotesPolygonGraphicsOverlay = new GraphicsOverlay();
            _geoNotesPolygonGraphicsOverlay.Renderer = new SimpleRenderer(new SimpleFillSymbol()
            {
                Color = (System.Drawing.Color)GeoNoteSymbolColor,
                Style = SimpleFillSymbolStyle.Solid,
                Outline = new SimpleLineSymbol()
                {
                    Style = SimpleLineSymbolStyle.Null
                }
            });
            _geoNotesPolygonGraphicsOverlay.SelectionColor = (System.Drawing.Color)(Color)Application.Current.Resources["activeColor"];
            _geoNotesPolygonGraphicsOverlay.IsVisible = false;
        }

        /// <summary>
        /// Create a Graphic from GeoNotesFeatureModel and load into corresponding Overlay.
        /// </summary>
        /// <param name="geoNotes"></param>
        public void LoadGeoNotes(List<GeoNotesFeatureModel> geoNotes)
        {
            foreach (GeoNotesFeatureModel geoNote in geoNotes)
            {
                Geometry geonoteGeometry = geoNote.GetGeometryAsGeometry();
                // NoteGeometryType is added on top of the model's attributes. Dictionary.Add
                // throws on an existing key, so the model's attribute set must not already hold
                // that key.
                Dictionary<string, object> geonoteDictionary = geoNote.GetAttributesAsKeyValuePair();
                geonoteDictionary.Add("NoteGeometryType", geoNote.NoteGeometryType); // Special case because of the way DB/Client/Server works.

                Graphic geonoteGraphic = new Graphic(geonoteGeometry, geonoteDictionary);

                // Only notes whose Deleted value is 0 are drawn; a graphic is still built for the
                // rest but dropped. Geometry types other than point, polyline and polygon, such as
                // multipoint or envelope, are skipped as well.
                if (geoNote.Deleted == 0)
                {
                    if (geonoteGeometry.GeometryType == GeometryType.Point)
                    {
                        GeoNotesPointGraphicsOverlay.Graphics.Add(geonoteGraphic);
                    }
                    else if (geonoteGeometry.GeometryType == GeometryType.Polyline)
                    {
                        GeoNotesLineGraphicsOverlay.Graphics.Add(geonoteGraphic);
                    }
                    else if (geonoteGeometry.GeometryType == GeometryType.Polygon)
                    {
                        GeoNotesPolygonGraphicsOverlay.Graphics.Add(geonoteGraphic);
                    }
                }
            }
        }

        public Graphic CreateGraphic(Geometry geometry)
        {
            // Only builds and returns the graphic; adding it to an overlay or saving it is up to
            // the caller.
            Beldalor.Utils.Metrics.LogEvent("Create Graphic Called");

            // OBJECTID and GlobalID start null, which SaveOrUpdateAttribute reads as a note not
            // yet on the server and saves with -1 and null. NoteID gets a new GUID on every call.
            // Deleted is a short 0, the value LoadGeoNotes requires before drawing a note.
            List<KeyValuePair<string, object>> geonoteDictionary = new List<KeyValuePair<string, object>>()
            {
                new KeyValuePair<string, object>("OBJECTID", null),
                new KeyValuePair<string, object>("GlobalID", null),
                new KeyValuePair<string, object>("NoteType", _newNoteType),
                new KeyValuePair<string, object>("UserID", AppModel.Instance.Settings.USER_NAME),
                new KeyValuePair<string, object>("DateUTC", DateTimeOffset.Now),
                new KeyValuePair<string, object>("Comment", _newNoteComment),
                new KeyValuePair<string, object>("NoteID", Guid.NewGuid()),
                new KeyValuePair<string, object>("Deleted", (short)0),
                new KeyValuePair<string, object>("NoteGeometryType", geometry.GeometryType.ToString()) // Special case because of the way DB/Client/Server works.
            };

            Graphic geonoteGraphic = new Graphic(geometry, geonoteDictionary);

            Beldalor.Utils.Metrics.LogEvent("CreateGraphic Success");
            return geonoteGraphic;
        }

        public void SaveOrUpdateAttribute()
        {
            Beldalor.Utils.Metrics.LogEvent("SaveOrUpdateAttribute Called");

            // With no note graphic there is nothing to save, and the count stays as it is.
            if (GeoNoteGraphic == null)
            {
                return;
            }

            if (GeoNoteGraphic != null)
            {
                // Keys are removed before being added again because adding an existing key throws.
                // Removing a missing key does nothing, so this works whether or not the graphic
                // already has them.
                GeoNoteGraphic.Attributes.Remove("NoteType");
                GeoNoteGraphic.Attributes.Remove("DateUTC");
                GeoNoteGraphic.Attributes.Remove("Comment");


                GeoNoteGraphic.Attributes.Add(new KeyValuePair<string, object>("NoteType", NewNoteType));
                // Only type, date and comment change, with the date reset to now on each save. The
                // display values below mirror them so the shown note matches the graphic.
                GeoNoteGraphic.Attributes.Add(new KeyValuePair<string, object>("DateUTC", DateTimeOffset.Now));
                GeoNoteGraphic.Attributes.Add(new KeyValuePair<string, object>("Comment", NewNoteComment));

                GeoNoteType = NewNoteType;
                GeoNoteDate = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");
                GeoNoteComment = NewNoteComment;
            }

            // The unsynced count goes up on every save, for new notes and edits alike, so editing
            // one note twice adds 2.
            BlockDetails.UnsyncedGeoNotesCount++;

            GeoNotesFeatureModel geonotesModel = new GeoNotesFeatureModel();

            // A note with both OBJECTID and GlobalID set is passed with those values, cast to long
            // and string. Otherwise, as with graphics from CreateGraphic, -1 and null are passed.
            if (GeoNoteGraphic.Attributes["OBJECTID"] != null && GeoNoteGraphic.Attributes["GlobalID"] != null)
            {
                geonotesModel = new GeoNotesFeatureModel(
                    GeoNoteGraphic,
                    GeoNotesCurrentStatus,
                    (long)GeoNoteGraphic.Attributes["OBJECTID"],
                    (string)GeoNoteGraphic.Attributes["GlobalID"]);
            }
            else
            {
                geonotesModel = new GeoNotesFeatureModel(GeoNoteGraphic, GeoNotesCurrentStatus, -1, null);
            }

            // The note is written through the block management service for this block's local
            // database.
            AppModel.Instance.BlockManagementService.SaveGeoNotesToLocalDB(BlockDetails, geonotesModel);

            Beldalor.Utils.Metrics.LogEvent("SaveOrUpdateAttribute Success");
        }

        /// <summary>
        /// Refresh the selection so the current GeoNote graphic is drawn with the selection color.
        /// </summary>
        public void UpdateSelectedSymbolColor()
        {
            // Calling clearselection() removes the selected symbol from the rendered
            // - updating the graphic changes the rendered graphic also.

            GeoNotesPointGraphicsOverlay.ClearSelection();

            // All three overlays are cleared first, so after this call only the current graphic is
            // selected, drawn with its overlay's SelectionColor. With no GeoNoteGraphic the call
            // just clears every selection.
            GeoNotesLineGraphicsOverlay.ClearSelection();

            GeoNotesPolygonGraphicsOverlay.ClearSelection();

            if (GeoNoteGraphic != null)
            {
                GeoNoteGraphic.IsSelected = true;
            }
        }
    }
}
