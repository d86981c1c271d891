/*
 * Draws an SVG embedded in the assembly, chosen by the bindable Source string, scaled to fit a
 * transparent Xamarin.Forms canvas. Setting Source reaches OnPropertyChanged, which loads the
 * resource into the shared SKSvg. OnPaintSurface then draws whatever picture that SKSvg holds.
 * Until a picture is loaded, painting only clears the canvas.
 */
using System;
using System.IO;
using System.Reflection;

using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public class SVGImage : SKCanvasView
    {
        SKSvg svg;
        /// <summary>
        /// Source is joined to this prefix to form the manifest resource name, so Source is just
        /// the file name within that folder.
        /// </summary>
        string resourceName = "OpTracker2.Resources.SvgImages.";

        public SVGImage()
        {
            // make the canvas transparent
            BackgroundColor = Color.Transparent;

            // init SVG
            svg = new SKSvg();
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear(SKColors.Transparent);

            if (svg.Picture == null)
                return;

            // calculate the scaling need to fit to screen
            var scaleX = e.Info.Width / svg.Picture.CullRect.Width;
            var scaleY = e.Info.Height / svg.Picture.CullRect.Height;

            // keep aspect scaling
            var minScale = Math.Min(scaleX, scaleY);
            // The smaller factor keeps the aspect ratio. For a 200x100 picture on a 400x400
            // surface, scaleX is 2 and scaleY is 4, so both axes scale by 2, filling the width
            // from the top-left corner.
            SKMatrix matrix = SKMatrix.MakeScale(minScale, minScale);

            // draw svg into
            e.Surface.Canvas.DrawPicture(svg.Picture, ref matrix);
        }

        /// <summary>
        /// The change callback only raises SourceChanged. Loading is done in OnPropertyChanged.
        /// </summary>
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(
                nameof(Source),
                typeof(string),
                typeof(SVGImage),
                null,
                BindingMode.TwoWay,
                null,
                (b, old, newValue) => ((SVGImage)b).SourceChanged?.Invoke(b, new EventArgs()),
                null,
                null,
                null);

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Occurs when the source property has changed
        /// </summary>
        public event EventHandler<EventArgs> SourceChanged;

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SourceProperty.PropertyName)
            {
                // A null or empty Source keeps the previously loaded picture.
                if (!string.IsNullOrEmpty(Source))
                { // load the file
                    var assembly = typeof(SVGImage).GetTypeInfo().Assembly;
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName + Source))
                    {
                        svg.Load(stream);
                    }
                    // Redraw, or a canvas drawn before keeps showing the old picture.
                    InvalidateSurface();
                }
            }
        }
    }
}
