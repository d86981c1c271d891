/*
 * Draws a vector icon on a SkiaSharp canvas inside a Xamarin.Forms view. When the icon name,
 * collection or color changes and both names are non-empty, the shared loader is asked for a new
 * picture in that color and the surface is invalidated. The next paint then scales that picture to
 * fit the canvas.
 */
using System;
using OpTracker2.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace OpTracker2.Controls
{
    public class IronIcon : SKCanvasView
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(
            propertyName: nameof(Icon),
            returnType: typeof(string),
            declaringType: typeof(IronIcon),
            defaultValue: null);

        public static readonly BindableProperty IconCollectionProperty = BindableProperty.Create(
            propertyName: nameof(IconCollection),
            returnType: typeof(string),
            declaringType: typeof(IronIcon),
            defaultValue: null);

        public static readonly BindableProperty ColorProperty = BindableProperty.Create(
            propertyName: nameof(Color),
            returnType: typeof(Color),
            declaringType: typeof(IronIcon),
            defaultValue: Color.White);

        /// <summary>
        /// Created once in the constructor and reused for every load; a paint draws nothing while
        /// its Picture is null.
        /// </summary>
        private SKIronIconLoader svg;

        public string Icon
        {
            get => (string) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string IconCollection
        {
            get => (string) GetValue(IconCollectionProperty);
            set => SetValue(IconCollectionProperty, value);
        }

        public Color Color
        {
            get => (Color) GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public IronIcon()
        {
            // The transparent background and the transparent clear in each paint let what lies
            // behind the view show around the icon.
            BackgroundColor = Color.Transparent;
            svg = new SKIronIconLoader();
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear(SKColors.Transparent);

            if (svg.Picture != null)
            {
                // Uniform scale maps the picture's longer side onto the canvas's shorter side. For
                // example, a 96x64 canvas and a 24x20 picture give 64 / 24 ≈ 2.67, which draws the
                // picture at about 64x53. No translation is applied, so the picture is placed
                // relative to the canvas origin.
                var availableSize = Math.Min(e.Info.Width, e.Info.Height);
                var maxWidth = Math.Max(svg.Picture.CullRect.Width, svg.Picture.CullRect.Height);
                var scale = availableSize / maxWidth;
                var matrix = SKMatrix.MakeScale(scale, scale);

                e.Surface.Canvas.DrawPicture(svg.Picture, ref matrix);
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == IconProperty.PropertyName || propertyName == IconCollectionProperty.PropertyName ||
                propertyName == ColorProperty.PropertyName)
            {
                // Nothing loads until both names are set, so they can be bound in either order. A
                // color change also reloads, because the color is passed into Load. If either name
                // is empty, the previous picture stays.
                if (!string.IsNullOrEmpty(IconCollection) && !string.IsNullOrEmpty(Icon))
                {
                    svg.Load(IconCollection, Icon, Color.ToSKColor());
                    InvalidateSurface();
                }
            }
        }
    }
}
