// Stand-in for SkiaSharp.Extended.Svg.SKSvg: loads the SVG through Svg.Skia into a picture.
using System.IO;

namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        private readonly global::Svg.Skia.SKSvg _svg = new global::Svg.Skia.SKSvg();

        public SKPicture Picture { get; private set; }

        public SKPicture Load(Stream stream)
        {
            return Picture = _svg.Load(stream);
        }
    }
}
