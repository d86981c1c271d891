/*
 * Builds a two-column legend grid from the graphic layers of the bound MapViewModel and rebuilds
 * it when the layer collection changes or when certain theme, marker, track-mode or geonote color
 * properties change. OnBindingContextChanged subscribes to those events and draws the first
 * legend. PopulateLegend clears the grid and walks the layers in order, picking the symbols to
 * show by renderer type. It hands each row to AddLegendToView with a running row number.
 * AddLegendToView places the label at once and fills the image later from an asynchronously
 * rendered swatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using OpTracker2.ViewModel;
using Serilog;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public partial class MapLegendView : ContentView
    {

        public MapLegendView()
        {
            InitializeComponent();
        }

        /* When the binding page context is changed */
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Three sources can ask for a rebuild: the view model's own properties, the geonotes
            // view model's symbol color, and any change to the GraphicLayers collection. The final
            // call draws the legend for the current state.
            if (BindingContext != null)
            {
                (BindingContext as MapViewModel).PropertyChanged += MapLegendView_PropertyChanged;
                (BindingContext as MapViewModel).GeoNotesViewModel.PropertyChanged += GeoNotesViewModel_PropertyChanged;
                (BindingContext as MapViewModel).GraphicLayers.CollectionChanged += delegate
                {
                    // The handler ignores the details of the collection change and redraws the
                    // whole legend.
                    PopulateLegend();
                };
                PopulateLegend();
            }
        }

        /* When the view model page changes a property */
        private void MapLegendView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these four property names cause a rebuild, and any other property change leaves
            // the grid as it is.
            if (e.PropertyName == "CurrentColorTheme" || e.PropertyName == "LocationMarkerColor" ||
                e.PropertyName == "CurrentTrackDisplayMode" || e.PropertyName == "LocationHaloColor")
            {
                PopulateLegend();
            }
        }


        /* When the geonotes property model page changes a property */
        private void GeoNotesViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to the geonote symbol color affects the legend, so other geonote
            // properties are ignored.
            if (e.PropertyName == "GeoNoteSymbolColor")
            {
                PopulateLegend();
            }
        }

        
        // Create unique value dictionary for comparison in legend
        private Dictionary<object, object> _uniqueValueLegendDic = new Dictionary<object, object>();
        // Create unique value dictionary of each unique value color to display label
        private List<KeyValuePair<object, object>> _uniqueValueDist = new List<KeyValuePair<object, object>>(); 

        /* Populate the legend with symbols */
        private void PopulateLegend()
        {
            // Clear the legend
            grid.Children.Clear();
            
            // Loop position
            int position = 0;
            // Each layer entry is a key/value pair, and its Key is used as the fallback legend
            // label throughout.
            var layers = (BindingContext as MapViewModel).GraphicLayers;
            
            var currentTrackDisplayMode = (BindingContext as MapViewModel).CurrentTrackDisplayMode;
            // With no display mode set, the grid stays empty after the clear above. The method
            // returns before any entries reach the duplicate list.
            if(currentTrackDisplayMode == null)
            {
                return;
            }

            // The position counter rises only when a row is added, so rows fill grid rows 0, 1, 2
            // and so on with no gaps.
            if (layers.Count != 0)
            {
                for (int i = 0; i < layers.Count; i++)
                {
                    var layer = layers[i];
                    // Simple renderer
                    if (layer.Value.Renderer != null && layer.Value.Renderer is SimpleRenderer)
                    {
                        SimpleRenderer simpleRenderer = layer.Value.Renderer as SimpleRenderer;
                        // The _legendSymbol and _legendFieldName fields are overwritten for every
                        // row and only carry values into AddLegendToView.
                        _legendSymbol = simpleRenderer.Symbol;
                        _legendFieldName = layer.Key;
                        // Symbol key extension
                        AddLegendToView(_legendSymbol, _legendFieldName, position);
                        // Increase the position by 1
                        position++;
                    }

                    // Unique value renderer
                    if (layer.Value.Renderer != null && layer.Value.Renderer is UniqueValueRenderer)
                    {
                        UniqueValueRenderer uniqueValueRenderer = layer.Value.Renderer as UniqueValueRenderer;

                        // Edge case where Date mode multiple sources, default symbol shows "Unsynced tracks" for confusion with layer name
                        if (currentTrackDisplayMode.Name == "By Operator" && layer.Key == MapViewModel.UnsyncedTracksLayerName)
                        {
                            continue;
                        }

                        // The default symbol row, if any, comes before the unique value rows. It
                        // uses DefaultLabel unless that label is empty or whitespace, so a label
                        // of " " falls back to the layer key.
                        _legendSymbol = uniqueValueRenderer.DefaultSymbol;
                        if (_legendSymbol != null)
                        {
                            if (!string.IsNullOrWhiteSpace(uniqueValueRenderer.DefaultLabel))
                            {
                                _legendFieldName = uniqueValueRenderer.DefaultLabel;
                            }
                            else
                            {
                                // Use Layer Key instead
                                _legendFieldName = layer.Key;
                            }

                            //Symbol key extension
                            AddLegendToView(_legendSymbol, _legendFieldName, position);
                            // Increase the position by 1
                            position++;
                        }


                        foreach (var uniqueValue in uniqueValueRenderer.UniqueValues)
                        {
                            var label = uniqueValue.Label;
                            // The symbol is turned into its JSON text so that the pair compares by
                            // value. A later pair with the same label and identical symbol JSON,
                            // even from another layer, is skipped. The same label with a different
                            // color still gets its own row.
                            var properties = uniqueValue.Symbol.ToJson();

                            var uniqueValuePair = new KeyValuePair<object, object>(uniqueValue.Label, properties);


                            // Clear unwanted hexidecimal colors with same properties copies
                            if(!_uniqueValueDist.Contains(uniqueValuePair))
                            {
                                AddLegendToView(uniqueValue.Symbol, label, position);
                                position++;
                                _uniqueValueDist.Add(uniqueValuePair);
                            }

                        }

                    }


                    // Class breaks renderer
                    if (layer.Value.Renderer != null && layer.Value.Renderer is ClassBreaksRenderer)
                    {
                        ClassBreaksRenderer breaksRenderer = layer.Value.Renderer as ClassBreaksRenderer;

                        // Edge case where Date mode multiple sources, default symbol shows "Unsynced tracks" for confusion with layer name
                        if (currentTrackDisplayMode.Name == "By Date" && layer.Key == MapViewModel.UnsyncedTracksLayerName)
                        {
                            continue;
                        }

                        // Default symbol handling matches the unique value branch: DefaultLabel is
                        // used when it is not blank, and the layer key otherwise.
                        _legendSymbol = breaksRenderer.DefaultSymbol;
                        if (_legendSymbol != null)
                        {
                            if (!string.IsNullOrWhiteSpace(breaksRenderer.DefaultLabel))
                            {
                                _legendFieldName = breaksRenderer.DefaultLabel;
                            }
                            else
                            {
                                // Use Layer Key instead
                                _legendFieldName = layer.Key;
                            }


                            //Symbol key extension
                            AddLegendToView(_legendSymbol, _legendFieldName, position);
                            // Increase the position by 1
                            position++;
                        }

                        foreach (var classBreak in breaksRenderer.ClassBreaks)
                        {
                            var label = classBreak.Label;
                            // Class breaks share the same duplicate list as unique values, so a
                            // label and symbol pair already shown by an earlier layer is not
                            // repeated here.
                            var properties = classBreak.Symbol.ToJson();

                            var uniqueValuePair = new KeyValuePair<object, object>(classBreak.Label, properties);


                            // Clear unwanted hexidecimal colors with same properties copies
                            if (!_uniqueValueDist.Contains(uniqueValuePair))
                            {
                                AddLegendToView(classBreak.Symbol, label, position);
                                position++;
                                _uniqueValueDist.Add(uniqueValuePair);
                            }

                        }

                    }


                    // No renderer, pull symbol from graphics instead
                    if(layer.Value.Renderer == null)
                    {
                        // Without a renderer, every graphic that has a symbol adds its own row
                        // labeled with the layer key, and no duplicate check is made. Three
                        // symbolized graphics in one layer give three rows with the same label.
                        for (int j = 0; j < layer.Value.Graphics.Count; j++)
                        {
                            Graphic graphic = layer.Value.Graphics[j];
                            if (graphic.Symbol != null)
                            {
                                _legendSymbol = graphic.Symbol;
                                _legendFieldName = layer.Key;
                                AddLegendToView(_legendSymbol, _legendFieldName, position);
                                // Increase the position by 1
                                position++;
                            }
                        }
                    }
                    
                }
            }
            // The duplicate list is emptied at the end of the pass so that the next rebuild can
            // show every pair again.
            _uniqueValueDist.Clear();
        }


        private Symbol _legendSymbol;
        private string _legendFieldName;

        // Adds a legend to the view
        public async void AddLegendToView(Symbol legendSymbol, string legendFieldName, int position)
        {
            // The image is added to the grid before its swatch exists, so the row appears at once
            // and its picture fills in when the await completes.
            var image = new Image()
            {
                Margin = 2,
                Aspect = Aspect.AspectFit
            };

            var fieldNameLabel = new Label()
            {
                Text = legendFieldName,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex("#DDDDDD"),
            };

            // Grid.Children.Add takes the view, the column and then the row, so the label goes in
            // column 1 and the symbol image in column 0 of the same row.
            grid.Children.Add(fieldNameLabel, 1, position);
            grid.Children.Add(image, 0, position);
            
           
            // The swatch is 56 by 56 at 96 dpi. Its background uses the same gray as the label so
            // that the row looks even.
            var symbolImageSource = await legendSymbol.CreateSwatchAsync(56, 56, 96, (System.Drawing.Color)Color.FromHex("#DDDDDD"));
            using var stream = await symbolImageSource.GetEncodedBufferAsync();
            // The encoded image is copied into a byte array of the stream's full length before the
            // using declaration disposes the stream.
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes, 0, bytes.Length);
            // The factory opens a new MemoryStream over the same bytes on each call, so the image
            // can be reloaded after the original stream is gone.
            image.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(bytes));
        }

    }
}
