using SkiaSharp;

namespace OpTracker2.Services
{
    /// <summary>
    /// Loads an icon of one of the app's icon collections as a picture in the given colour. The
    /// icon art is not part of the project, so every icon is a blank 24 x 24 placeholder picture.
    /// </summary>
    public class SKIronIconLoader
    {
        public SKPicture Picture { get; private set; }

        public void Load(string collection, string icon, SKColor color)
        {
            using (var recorder = new SKPictureRecorder())
            {
                recorder.BeginRecording(new SKRect(0, 0, 24, 24));
                Picture = recorder.EndRecording();
            }
        }
    }
}
