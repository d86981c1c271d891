// Stand-in for Mono.Android's MediaPlayer: prepares from an asset file's bytes and "plays"
// without a sound device.
using System;
using System.IO;

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        private Java.IO.FileDescriptor _fd;
        private long _offset;
        private long _length;
        private byte[] _data;

        public event EventHandler Prepared;

        public bool IsPlaying { get; private set; }

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            _fd = fd;
            _offset = offset;
            _length = length;
        }

        // Reads the whole data range into memory, then reports the player ready.
        public void Prepare()
        {
            using (var stream = File.OpenRead(_fd.Path))
            {
                stream.Position = _offset;
                _data = new byte[_length];
                stream.ReadExactly(_data);
            }
            Prepared?.Invoke(this, EventArgs.Empty);
        }

        public void Start()
        {
            IsPlaying = _data != null;
        }
    }
}
