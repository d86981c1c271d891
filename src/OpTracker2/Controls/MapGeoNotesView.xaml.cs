/*
 * Runs the map's geo-notes panel. Buttons set GeoNotesMode and related flags on the
 * GeoNotesViewModel taken from the MapViewModel binding context, and a PropertyChanged handler
 * reacts to each mode change on the main thread by starting, finishing, cancelling or deleting a
 * sketch. Drawing and editing go through the MapView's SketchEditor: the awaited StartAsync
 * returns a geometry once FinishGeoNotesDraw runs the complete command, and the graphic is then
 * added or updated and saved through the view model. When no sketch is active, map taps identify a
 * note in the point, line and polygon overlays and load its attributes. MapView has to be set
 * before a non-null binding context arrives, because OnBindingContextChanged subscribes to its tap
 * event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Beldalor.Utils;
using OpTracker2.Enums;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Serilog.Events;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapGeoNotesView : ContentView
    {
        /// <summary>
        /// Shared note state for every handler below. It is null until a binding context is set and
        /// again after Dispose.
        /// </summary>
        private GeoNotesViewModel _geoNotesViewModel;

        /// <summary>
        /// Lets the hosting page bind the map whose SketchEditor and tap events this view drives.
        /// The default is null.
        /// </summary>
        public static readonly BindableProperty MapViewProperty =
            BindableProperty.Create(nameof(MapView), typeof(MapView), typeof(MapGeoNotesView), default(MapView));

        public MapView MapView
        {
            get => (MapView)GetValue(MapViewProperty);
            set => SetValue(MapViewProperty, value);
        }
        
        /// <summary>
        /// Raised with null event args when a map tap selects a note, after the view model already
        /// holds that note's details.
        /// </summary>
        public event EventHandler<EventArgs> ShowGeoNotes;

        public MapGeoNotesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches from the map tap event and the view model before dropping both references. Both
        /// must still be non-null here, so a non-null binding context must have been set earlier.
        /// </summary>
        public void Dispose()
        {
            MapView.GeoViewTapped -= MapView_GeoViewTapped;
            MapView = null;

            _geoNotesViewModel.PropertyChanged -= GeoNotesViewModel_PropertyChanged;
            _geoNotesViewModel = null;

            BindingContext = null;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext != null)
            {
                // The binding context is expected to be a MapViewModel, and its GeoNotesViewModel
                // becomes the state this view works on.
                _geoNotesViewModel = (BindingContext as MapViewModel).GeoNotesViewModel;
                _geoNotesViewModel.PropertyChanged += GeoNotesViewModel_PropertyChanged;
                MapView.GeoViewTapped += MapView_GeoViewTapped;
            }
        }
        
        /// <summary>
        /// Mode None makes the PropertyChanged handler disable the sketch and clear the selection.
        /// EnableMapDraw then moves the mode on to Main.
        /// </summary>
        private void OnCloseTapped(object sender, EventArgs e)
        {
            IsVisible = false;

            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.None;
            _geoNotesViewModel.GeoNotesInfoIsShowing = false;
        }

        private void OnShowHideNotesTapped(object sender, EventArgs e)
        {
            _geoNotesViewModel.GeoNotesIsVisible = !_geoNotesViewModel.GeoNotesIsVisible;
            
        }
        
        /// <summary>
        /// DrawPoint starts a point sketch through the PropertyChanged handler. The selection and
        /// info text are cleared first so the new note starts blank.
        /// </summary>
        private void OnAddNotesTapped(object sender, EventArgs e)
        {
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.DrawPoint;
            _geoNotesViewModel.GeoNotesIsVisible = true;
            _geoNotesViewModel.GeoNoteGraphic = null;
            _geoNotesViewModel.GeoNotesInfoIsShowing = false;
            _geoNoteInfo.Text = string.Empty;
        }

        /// <summary>
        /// Stores the tapped icon's colour as the symbol colour. Only the swatch matching that
        /// colour gets activeColor, and the other three get midgroundColor. A colour other than
        /// these four leaves all four swatches at midgroundColor.
        /// </summary>
        private void ChangeGeoNotesColor(object sender, EventArgs e)
        {
            var color = (sender as IronIcon).Color;
            _geoNotesViewModel.GeoNoteSymbolColor = color;

            if (color == Color.Black)
            {
                _blackNotes.SetDynamicResource(BackgroundColorProperty,"activeColor");
            }
            else
            {
                _blackNotes.SetDynamicResource(BackgroundColorProperty,"midgroundColor");
            }

            if (color == Color.White)
            {
                _whiteNotes.SetDynamicResource(BackgroundColorProperty,"activeColor");
            }
            else
            {
                _whiteNotes.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }
            if (color == Color.Yellow)
            {
                _yellowNotes.SetDynamicResource(BackgroundColorProperty,"activeColor");
            }
            else
            {
                    _yellowNotes.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }
            if (color == Color.Red)
            {
                _redNotes.SetDynamicResource(BackgroundColorProperty,"activeColor");
            }
            else
            {
                _redNotes.SetDynamicResource(BackgroundColorProperty,"midgroundColor");
            }
        }

        /// <summary>
        /// Ignored while a point is being edited, so tapping the shape button does not replace the
        /// edit with a new draw.
        /// </summary>
        private void OnPolypointTapped(object sender, EventArgs e)
        {
            if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.EditPoint) { return; }
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.DrawPoint;
        }

        /// <summary>
        /// Same guard as for points: an active line edit is not turned into a new line draw.
        /// </summary>
        private void OnPolylineTapped(object sender, EventArgs e)
        {
            if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.EditLine) { return; }
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.DrawLine;
        }

        /// <summary>
        /// Same guard for polygons.
        /// </summary>
        private void OnPolygonTapped(object sender, EventArgs e)
        {
            if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.EditPolygon) { return; }
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.DrawPolygon;
        }

        /// <summary>
        /// DrawFinish makes the PropertyChanged handler complete the sketch and then return to
        /// Main. Save stays off until a later sketch can complete.
        /// </summary>
        private void SaveButtonClick(object sender, EventArgs e)
        {
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.DrawFinish;
            _geoNotesViewModel.GeoNotesSaveButtonEnabled = false;
        }

        /// <summary>
        /// Picks the edit mode from the selected note's geometry type. Any other geometry type
        /// leaves the mode unchanged, though save is still enabled.
        /// </summary>
        private void EditButtonClick(object sender, EventArgs e)
        {
            _geoNotesViewModel.GeoNotesSaveButtonEnabled = true;
            switch (_geoNotesViewModel.GeoNoteGeometryType)
            {
                case GeometryType.Point:
                    _geoNotesViewModel.GeoNotesMode = GeoNotesMode.EditPoint;
                    break;
                case GeometryType.Polyline:
                    _geoNotesViewModel.GeoNotesMode = GeoNotesMode.EditLine;
                    break;
                case GeometryType.Polygon:
                    _geoNotesViewModel.GeoNotesMode = GeoNotesMode.EditPolygon;
                    break;
            }
        }

        /// <summary>
        /// Only a Yes answer sets Delete, and the PropertyChanged handler then runs DeleteGraphic.
        /// </summary>
        private async void DeleteButtonClicked(object sender, EventArgs e)
        {
            bool answer = await Application.Current.MainPage.DisplayAlert(AppResources.DeleteGeoNote, AppResources.DeleteGeoNoteConfirmationMsg, AppResources.Yes, AppResources.No);

            if (answer)
            {
                _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Delete;
            }
        }
        
        private void CancelButtonClicked(object sender, EventArgs e)
        {
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Cancel;
        }

        /// <summary>
        /// Keeps the note text at 254 characters by dropping the final character when it is longer.
        /// Each change removes one character, so 255 characters become 254.
        /// </summary>
        private void OnInputTextChanged(object sender, EventArgs e)
        {
            var editor = sender as Editor;
            var text = editor.Text;
            if (text.Length > 254) {
                text = text.Remove(text.Length - 1);
                editor.Text = text;
            }
        }

        /// <summary>
        /// Selection works only in None or Main, so taps during drawing or editing go to the
        /// sketch. The overlays are searched in the order point, line, polygon, with a tolerance of
        /// 6 and one result each, so a point lying on a line is chosen over the line.
        /// </summary>
        private async void MapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.None || _geoNotesViewModel.GeoNotesMode == GeoNotesMode.Main)
            {
                double tolerance = 6; // Use small tolerance for more precision
                int maximumResults = 1; // only return one graphic  
                bool onlyReturnPopups = false; // don't return only popups   
                IdentifyGraphicsOverlayResult identifyResult = await MapView.IdentifyGraphicsOverlayAsync(_geoNotesViewModel.GeoNotesPointGraphicsOverlay, e.Position, tolerance, onlyReturnPopups, maximumResults);
                if (identifyResult.Graphics.Count <= 0)
                {
                    identifyResult = await MapView.IdentifyGraphicsOverlayAsync(_geoNotesViewModel.GeoNotesLineGraphicsOverlay, e.Position, tolerance, onlyReturnPopups, maximumResults);
                }
                if (identifyResult.Graphics.Count <= 0)
                {
                    identifyResult = await MapView.IdentifyGraphicsOverlayAsync(_geoNotesViewModel.GeoNotesPolygonGraphicsOverlay, e.Position, tolerance, onlyReturnPopups, maximumResults);
                }
                if (identifyResult.Graphics.Count > 0)
                {
                    // UpdateSelectedSymbolColor runs while the previous note is still
                    // GeoNoteGraphic, and runs again below after the new note replaces it.
                    if (_geoNotesViewModel.GeoNoteGraphic != null)
                    {
                        _geoNotesViewModel.UpdateSelectedSymbolColor();
                    }                   
                   
                    // DateUTC must hold a DateTimeOffset, or the cast below throws. The other
                    // values are turned into strings with Convert.ToString.
                    IDictionary<string, object> attributes = identifyResult.Graphics[0].Attributes;

                    _geoNotesViewModel.GeoNoteType = Convert.ToString(attributes["NoteType"]);
                    _geoNotesViewModel.GeoNoteAuthor = Convert.ToString(attributes["UserID"]);
                    // Formats as year-month-day and hours:minutes in 24-hour time, in the offset
                    // the value carries.
                    _geoNotesViewModel.GeoNoteDate = ((DateTimeOffset)attributes["DateUTC"]).ToString("yyyy-MM-dd HH:mm");
                    _geoNotesViewModel.GeoNoteComment = Convert.ToString(attributes["Comment"]);
                    _geoNotesViewModel.GeoNoteID = Convert.ToString(attributes["NoteID"]);
                    _geoNotesViewModel.GeoNoteGeometryType = identifyResult.Graphics[0].Geometry.GeometryType;

                    _geoNotesViewModel.GeoNoteGraphic = identifyResult.Graphics[0];
                    _geoNotesViewModel.GeoNotesInfoIsShowing = true;
                    _geoNotesViewModel.UpdateSelectedSymbolColor();
                    ShowGeoNotes?.Invoke(this, null);
                    // Main matches no case in the PropertyChanged handler, so setting it here
                    // changes nothing else.
                    _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Main;

                    // Editing is enabled only when the note's UserID equals the settings user
                    // name, compared after ToLower on both.
                    if (_geoNotesViewModel.GeoNoteAuthor.ToLower() == AppModel.Instance.Settings.USER_NAME.ToLower())
                    {
                        _geoNotesViewModel.GeoNotesEditButtonEnabled = true;
                    }
                    else
                    {
                        _geoNotesViewModel.GeoNotesEditButtonEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Acts only on GeoNotesMode changes. The work is posted to the main thread because it
        /// touches the map and the UI. Several cases set GeoNotesMode again, which posts this
        /// handler once more for the new mode. Main has no case, so it ends that chain.
        /// </summary>
        private void GeoNotesViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_geoNotesViewModel.GeoNotesMode))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    switch (_geoNotesViewModel.GeoNotesMode)
                    {
                        case GeoNotesMode.DrawPoint:
                        case GeoNotesMode.DrawLine:
                        case GeoNotesMode.DrawPolygon:
                            _geoNotesViewModel.UpdateSelectedSymbolColor();
                            // A new note starts with the first type name and status 0. Editing and
                            // deleting use status 1 when the note has a GlobalID.
                            _geoNotesViewModel.NewNoteType = _geoNotesViewModel.GeoNotesTypeNames[0];
                            _geoNotesViewModel.GeoNotesCurrentStatus = 0;
                            DrawSymbol();
                            break;
                        case GeoNotesMode.DrawFinish:
                            _geoNotesViewModel.GeoNotesInfoIsShowing = true;
                            _geoNotesViewModel.GeoNotesEditButtonEnabled = true;
                            // Completing the sketch resumes the awaiting DrawSymbol or EditSymbol,
                            // which then saves the note.
                            FinishGeoNotesDraw();
                            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Main;
                            break;
                        case GeoNotesMode.None:
                            EnableMapDraw(false);
                            _geoNotesViewModel.GeoNotesEditButtonEnabled = false;
                            _geoNotesViewModel.GeoNoteGraphic = null;
                            _geoNotesViewModel.UpdateSelectedSymbolColor();
                            break;
                        // A note with a GlobalID gets status 1 before it is stored as deleted.
                        // Otherwise the current status is kept.
                        case GeoNotesMode.Delete: //delete
                            if (_geoNotesViewModel.GeoNoteGraphic.Attributes["GlobalID"] != null)
                            {
                                _geoNotesViewModel.GeoNotesCurrentStatus = 1;
                            }

                            DeleteGraphic();
                            break;
                        case GeoNotesMode.EditPoint:
                        case GeoNotesMode.EditLine:
                        case GeoNotesMode.EditPolygon:
                            if (_geoNotesViewModel.GeoNoteGraphic.Attributes["GlobalID"] != null)
                            {
                                _geoNotesViewModel.GeoNotesCurrentStatus = 1;
                            }

                            _geoNotesViewModel.NewNoteComment = _geoNotesViewModel.GeoNoteComment;
                            // Yields the matching type name, or null when the note's type is not
                            // in the list.
                            _geoNotesViewModel.NewNoteType = _geoNotesViewModel.GeoNotesTypeNames.FirstOrDefault(x => x == _geoNotesViewModel.GeoNoteType);
                            EditSymbol();
                            break;
                        case GeoNotesMode.Cancel:
                            // Cancelling ends the awaited StartAsync with TaskCanceledException.
                            // EnableMapDraw(false) then clears any leftover sketch geometry and
                            // sets Main.
                            CancelDrawEdit();
                            EnableMapDraw(false);
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// As an async void method it returns to the PropertyChanged handler at the first await,
        /// and the rest runs when the sketch ends. The mode chooses both the overlay and the sketch
        /// type, with point as the default. A returned geometry becomes a new graphic: it is
        /// selected, added to the matching overlay and saved. A cancelled sketch only makes the
        /// earlier selected graphic visible again.
        /// </summary>
        private async void DrawSymbol()
        {
            Metrics.LogEvent("MapGeoNotesView.xaml.cs DrawSymbol Called");
            try
            {
                var currentGraphicOverlay = _geoNotesViewModel.GeoNotesPointGraphicsOverlay;
                SketchCreationMode arcGisMode = SketchCreationMode.Point;

                if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.DrawLine)
                {
                    currentGraphicOverlay = _geoNotesViewModel.GeoNotesLineGraphicsOverlay;
                    arcGisMode = SketchCreationMode.Polyline;
                }

                if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.DrawPolygon)
                {
                    currentGraphicOverlay = _geoNotesViewModel.GeoNotesPolygonGraphicsOverlay;
                    arcGisMode = SketchCreationMode.Polygon;
                }

                // Save stays off until CompleteCommand_CanExecuteChanged reports that the sketch
                // can complete.
                _geoNotesViewModel.GeoNotesSaveButtonEnabled = false;

                EnableMapDraw(true);

                // This handler is removed in finally, so it is detached on completion,
                // cancellation and error.
                MapView.SketchEditor.CompleteCommand.CanExecuteChanged += CompleteCommand_CanExecuteChanged;
                Geometry geometry = await MapView.SketchEditor.StartAsync(arcGisMode, true);

                Graphic graphic = _geoNotesViewModel.CreateGraphic(geometry);

                if (_geoNotesViewModel.GeoNoteGraphic != null)
                {
                    _geoNotesViewModel.UpdateSelectedSymbolColor();
                }

                _geoNotesViewModel.GeoNoteGraphic = graphic;
                // The graphic is added to the overlay chosen from the mode, matching where map
                // taps look for notes of that geometry type.
                currentGraphicOverlay.Graphics.Add(graphic);
                _geoNotesViewModel.UpdateSelectedSymbolColor();
                _geoNotesViewModel.SaveOrUpdateAttribute();
            }
            catch (TaskCanceledException)
            {
                if (_geoNotesViewModel.GeoNoteGraphic != null)
                {
                    _geoNotesViewModel.GeoNoteGraphic.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Error drawing graphic shape: " + ex.Message, "OK");
            }
            finally
            {
                MapView.SketchEditor.CompleteCommand.CanExecuteChanged -= CompleteCommand_CanExecuteChanged;
            }
            Metrics.LogEvent("MapGeoNotesView.xaml.cs DrawSymbol Finished");
        }

        /// <summary>
        /// Edits the selected note's geometry. Every mode other than EditPoint and EditLine is
        /// sketched as a polygon. The returned geometry replaces the graphic's geometry and is
        /// saved. Cancellation is swallowed here, and both sketch handlers are detached in finally
        /// whatever the outcome.
        /// </summary>
        private async void EditSymbol()
        {
            Metrics.LogEvent("MapGeoNotesView.xaml.cs EditSymbol Called");
            try
            {
                SketchCreationMode arcGisMode;

                if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.EditPoint)
                {
                    arcGisMode = SketchCreationMode.Point;
                }
                else if (_geoNotesViewModel.GeoNotesMode == GeoNotesMode.EditLine)
                {
                    arcGisMode = SketchCreationMode.Polyline;
                }
                else
                {
                    arcGisMode = SketchCreationMode.Polygon;
                }

                EnableMapDraw(true);
                // On the first sketch change this hides the original graphic, so only the sketch
                // shows while editing.
                MapView.SketchEditor.GeometryChanged += SketchEditor_GeometryChanged;
                MapView.SketchEditor.CompleteCommand.CanExecuteChanged += CompleteCommand_CanExecuteChanged;
                _geoNotesViewModel.NewNoteGeometry = await MapView.SketchEditor.StartAsync(arcGisMode, true);
                // GeoNoteGraphic must still be set when the sketch completes, since its geometry
                // is overwritten here.
                _geoNotesViewModel.GeoNoteGraphic.Geometry = _geoNotesViewModel.NewNoteGeometry;
                _geoNotesViewModel.SaveOrUpdateAttribute();
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Error drawing graphic shape: " + ex.Message, "OK");
            }
            finally
            {
                MapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
                MapView.SketchEditor.CompleteCommand.CanExecuteChanged -= CompleteCommand_CanExecuteChanged;
            }
            Metrics.LogEvent("MapGeoNotesView.xaml.cs EditSymbol Finished");
        }

        /// <summary>
        /// Runs on every sketch change but acts only while the selected graphic is visible. The
        /// first change hides it and turns save off, and CompleteCommand_CanExecuteChanged turns
        /// save back on. FinishGeoNotesDraw or CancelDrawEdit shows the graphic again.
        /// </summary>
        private void SketchEditor_GeometryChanged(object sender, GeometryChangedEventArgs e)
        {
            if (_geoNotesViewModel.GeoNoteGraphic != null && _geoNotesViewModel.GeoNoteGraphic.IsVisible)
            {
                _geoNotesViewModel.GeoNoteGraphic.IsVisible = false;
                _geoNotesViewModel.GeoNotesSaveButtonEnabled = false;
            }
        }
        
        /// <summary>
        /// Only turns save on. Turning it off is left to SketchEditor_GeometryChanged and the
        /// buttons.
        /// </summary>
        private void CompleteCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            if (MapView.SketchEditor.CompleteCommand.CanExecute(true))
            {
                _geoNotesViewModel.GeoNotesSaveButtonEnabled = true;
            }
        }

        /// <summary>
        /// Runs in DrawFinish mode. Both branches leave the sketch editor disabled, and any error
        /// is shown in an alert that is not awaited.
        /// </summary>
        public void FinishGeoNotesDraw()
        {
            try
            {
                // Completing the sketch ends the StartAsync awaited in DrawSymbol or EditSymbol,
                // which save the note once they have its graphic and geometry. When the sketch
                // cannot complete, the note is saved here as it is.
                if (MapView.SketchEditor.CompleteCommand.CanExecute(true))
                {
                    MapView.SketchEditor.CompleteCommand.Execute(true);
                    // Shows again a graphic that SketchEditor_GeometryChanged hid during the edit.
                    if (_geoNotesViewModel.GeoNoteGraphic != null && !_geoNotesViewModel.GeoNoteGraphic.IsVisible)
                    {
                        _geoNotesViewModel.GeoNoteGraphic.IsVisible = true;
                    }

                }
                else
                {
                    _geoNotesViewModel.SaveOrUpdateAttribute();
                }

                MapView.SketchEditor.IsEnabled = false;
            }
            catch (Exception ex)
            {
                Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Runs in Cancel mode. It cancels any running sketch, returns to Main with save off, and
        /// refreshes the selected graphic's symbol colour. It also makes the graphic visible again
        /// if an edit hid it.
        /// </summary>
        public void CancelDrawEdit()
        {
            if (MapView.SketchEditor.CancelCommand.CanExecute(true))
            {
                MapView.SketchEditor.CancelCommand.Execute(true);
            }

            // Setting Main posts another PropertyChanged callback. Main has no case there, so
            // nothing further runs.
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Main;
            _geoNotesViewModel.GeoNotesSaveButtonEnabled = false;

            if (_geoNotesViewModel.GeoNoteGraphic != null)
            {
                _geoNotesViewModel.UpdateSelectedSymbolColor();

                if (!_geoNotesViewModel.GeoNoteGraphic.IsVisible)
                {
                    _geoNotesViewModel.GeoNoteGraphic.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Turning drawing off also clears any sketch geometry, detaches GeometryChanged and sets
        /// Main, so every path that disables drawing ends in Main.
        /// </summary>
        public void EnableMapDraw(bool enable)
        {
            MapView.SketchEditor.IsEnabled = enable;

            if (!enable)
            {
                if (MapView.SketchEditor.Geometry != null)
                {
                    MapView.SketchEditor.ClearGeometry();
                }
                MapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;

                _geoNotesViewModel.GeoNotesMode = GeoNotesMode.Main;
            }
        }

        /// <summary>
        /// Deletes the selected note softly. The graphic is hidden and given a Deleted attribute of
        /// 1 as a short, and any existing Deleted entry is removed first so Add never meets the key
        /// already present.
        /// </summary>
        private void DeleteGraphic()
        {
            _geoNotesViewModel.GeoNoteGraphic.IsVisible = false;
            
            _geoNotesViewModel.GeoNoteGraphic.Attributes.Remove("Deleted");
            
            _geoNotesViewModel.GeoNoteGraphic.Attributes.Add(new KeyValuePair<string, object>("Deleted",(short)1));
            _geoNotesViewModel.GeoNotesInfoIsShowing = false;

            // The status comes from the Delete case: 1 for a note with a GlobalID, otherwise the
            // value set when it was drawn.
            var updatedFeature= new GeoNotesFeatureModel(_geoNotesViewModel.GeoNoteGraphic, _geoNotesViewModel.GeoNotesCurrentStatus);
            // The server's ids are kept when both OBJECTID and GlobalID are set. OBJECTID must be a
            // long and GlobalID a string. Otherwise the note keeps -1 and no GlobalID, as a new
            // note does.
            if (_geoNotesViewModel.GeoNoteGraphic.Attributes["OBJECTID"] != null && _geoNotesViewModel.GeoNoteGraphic.Attributes["GlobalID"] != null)
            {
                updatedFeature = new GeoNotesFeatureModel(_geoNotesViewModel.GeoNoteGraphic, _geoNotesViewModel.GeoNotesCurrentStatus, (long)_geoNotesViewModel.GeoNoteGraphic.Attributes["OBJECTID"], (string)_geoNotesViewModel.GeoNoteGraphic.Attributes["GlobalID"]);
            }
            // The block's unsynced count goes up by one for each deletion stored locally.
            AppModel.Instance.BlockManagementService.SaveGeoNotesToLocalDB(_geoNotesViewModel.BlockDetails,updatedFeature);
            _geoNotesViewModel.BlockDetails.UnsyncedGeoNotesCount++;
            // Mode None clears the selection and disables the sketch through the PropertyChanged
            // handler.
            _geoNotesViewModel.GeoNotesMode = GeoNotesMode.None;
        }
    }
}
