using System;
using System.Collections.Generic;
using Android.Media;
using Beldalor.Utils;

namespace OpTracker2.Services
{
    class AudioService
    {
        Dictionary<string, Object> _players;

        /// <summary>
        /// Created eagerly, so both tones load on first use of the class.
        /// </summary>
        static readonly AudioService _instance = new AudioService();
        public static AudioService Instance
        {
            get { return _instance; }
        }

        AudioService() 
        {
            _players = new Dictionary<string, Object>();

            LoadAudioFile("audio-alert.mp3");
            LoadAudioFile("audio-warning.mp3");
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that was never stored; the metrics event is still
        /// logged first.
        /// </summary>
        public void Play(string FileName)
        {
            Metrics.LogEvent("Play Called", "Filename", FileName);
            (_players[FileName] as MediaPlayer).Start();
        }

        async void LoadAudioFile(string FileName)
        {
            var player = new MediaPlayer();
            var fd = Android.App.Application.Context.Assets.OpenFd(FileName);

            player.SetDataSource(fd.FileDescriptor, fd.StartOffset, fd.Length);
            // The player holds its own copy of the descriptor, so the asset's one is closed here.
            fd.Close();
            player.Prepare();
            // Prepare returns once the player is ready, so the player is stored right away rather
            // than in the Prepared callback, which may run after the first Play. A tone that fails
            // to prepare throws above and is never playable. Loading the same name twice would
            // make Add throw.
            _players.Add(FileName, player);
        }
    }
}
