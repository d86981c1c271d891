/*
 * Tests the map's tracking and boundary alarms by driving the started app through host console
 * commands: taps, GPS fixes and sensor readings. Each test first copies a block from the server
 * replacement into storage, then opens its map and checks the view model, the shown page, the
 * stored track points, or what the server received after a sync. The tests share the AppModel
 * singleton and its saved settings, so each test that changes a setting puts the defaults back in
 * its finally block. Alarm sounds are checked through the AudioService's private players, read by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Media;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.UI;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using OpTracker2.Enums;
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.ViewModel;
using Xunit;

namespace OpTracker2.Tests
{
    public class TrackingAndAlarmTests
    {
        private static readonly AppModel _app = AppModel.Instance;
        /// <summary>
        /// A fresh SettingsModel holds the default values that RestoreSettings writes back over
        /// whatever a test changed.
        /// </summary>
        private static readonly SettingsModel _defaults = new SettingsModel();

        /// <summary>
        /// Adds the block from the server replacement (over any stored copy), starts the app and
        /// opens the block's map.
        /// </summary>
        private static HostConsole OpenMap(string blockId, Action<SettingsModel> settings, out MapViewModel vm)
        {
            // Starts the server replacement first, so COMPANY and the service addresses point at
            // it before the block list is fetched.
            _ = TestServer.Instance;
            BlockDetailsModel details = _app.BlockManagementService.GetBlockDetailsFromServer(_app.Settings.COMPANY).Result.Single(b => b.BlockID == blockId);
            // The block is stored before TestApp.Start because the app loads its stored blocks
            // when it is created; OpenMap then finds it by id in BlockDetails.
            _app.BlockManagementService.CreateNewBlock(details, null).Wait();
            HostConsole host = TestApp.Start(settings);
            vm = (MapViewModel)TestApp.OpenMap(host, blockId).BindingContext;
            return host;
        }

        /// <summary>
        /// Resets only the four settings these tests change, and saves them, because the settings
        /// outlive a test in the shared AppModel.
        /// </summary>
        private static void RestoreSettings()
        {
            _app.Settings.GEOLOCATION_TRACK_INTERVAL = _defaults.GEOLOCATION_TRACK_INTERVAL;
            _app.Settings.ALARM_REPEAT_INTERVAL = _defaults.ALARM_REPEAT_INTERVAL;
            _app.Settings.ALARM_MUTE = _defaults.ALARM_MUTE;
            _app.Settings.ALARM_BUFFER = _defaults.ALARM_BUFFER;
            _app.SaveSettings();
        }

        private static MediaPlayer Player(string file)
        {
            // The private _players dictionary is keyed by sound file name; its indexer throws if
            // that sound has never been loaded.
            var players = (Dictionary<string, object>)typeof(AudioService).GetField("_players", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AudioService.Instance);
            return (MediaPlayer)players[file];
        }

        private static void Silence()
        {
            foreach (string file in new[] { "audio-warning.mp3", "audio-alert.mp3" })
            {
                // Clears the playing flag through reflection, so a later Played check sees only
                // sounds started after this point.
                typeof(MediaPlayer).GetProperty(nameof(MediaPlayer.IsPlaying)).SetValue(Player(file), false);
            }
        }

        private static bool Played(string file)
        {
            // Polls up to 20 times at 100 ms, so a sound has about two seconds to start.
            for (int i = 0; i < 20 && !Player(file).IsPlaying; i++)
            {
                Thread.Sleep(100);
            }
            return Player(file).IsPlaying;
        }

        [Fact]
        public async Task TrackRecordsPositionsWithTheirStatisticsTrackOffStopsAndTheNextSyncSendsThem()
        {
            var server = TestServer.Instance;
            // With an interval of 0, no waiting time is needed between recorded points.
            HostConsole host = OpenMap("VRM-102", s => s.GEOLOCATION_TRACK_INTERVAL = 0, out MapViewModel vm);
            try
            {
                BlockDetailsModel details = _app.BlockDetails.Single(b => b.BlockID == "VRM-102");
                int pending = details.UnsyncedTrackCount;

                host.Execute("tap TrackButton");
                host.Execute("sensor accelerometer 0.1 0.2 9.8");
                host.Execute("sensor accelerometer 0.3 0.2 9.6");
                // Expected trace: the fix at 13.2135 becomes point 0 and takes both accelerometer
                // readings sent before it, with X averaging (0.1+0.3)/2 = 0.2. The fix at 13.21355
                // is too close to be a point. The fix at 13.2137 becomes point 1, with headings 90
                // and 100, speeds 1.5 and 2.5, and the compass readings 80 and 100.
                host.Execute("gps 13.2135 59.952 1.5 90");
                host.Execute("sensor compass 80 0 0");
                host.Execute("sensor compass 100 0 0");
                host.Execute("gps 13.21355 59.952 1.5 90");
                host.Execute("gps 13.2137 59.952 2.5 100");
                Assert.Contains("TrackButton \"" + AppResources.Tracking + "\"", host.Show());
                host.Execute("tap TrackButton");
                // Tracking is off now, so this fix must not extend the track.
                host.Execute("gps 13.2139 59.952 2.5 100");

                Graphic drawn = vm.GraphicLayers.Single(l => l.Key == MapViewModel.UnsyncedTracksLayerName).Value.Graphics.Last();
                string trackId = (string)drawn.Attributes["TrackID"];
                // The extent is in Web Mercator metres; dividing by the 6378137 m radius and
                // converting radians to degrees gives the longitude back. For example, 1470920.1 m
                // / 6378137 × 180/π ≈ 13.2135.
                Assert.Equal((13.2135, 13.2137), (Math.Round(drawn.Geometry.Extent.XMin * 180 / Math.PI / 6378137, 6), Math.Round(drawn.Geometry.Extent.XMax * 180 / Math.PI / 6378137, 6)));
                List<UnsyncedTrackFeatureModel> points = _app.DatabaseAccessService.LoadBlock(details).UnsyncedTracks.Where(t => t.TrackID == trackId).OrderBy(t => t.PointIndex).ToList();
                Assert.Equal(new[] { 0, 1 }, points.Select(p => p.PointIndex));
                Assert.Equal(pending + 2, details.UnsyncedTrackCount);
                // X is stored in the same metres, so 1470920.1 is longitude 13.2135.
                Assert.Equal(("anna", 10f, 1470920.1), (points[0].UserID, points[0].MachineSwath, Math.Round(points[0].X, 1)));
                Assert.Equal((2, 0.2, 0), (points[0].AccelerometerXCount, Math.Round((double)points[0].AccelerometerXAverage, 3), points[0].CompassMegHCount));
                Assert.Equal((90f, 100f, 95f, 10f, 2), (points[1].MinHeading, points[1].MaxHeading, points[1].MeanHeading, points[1].DeltaHeading, points[1].HeadingCount));
                Assert.Equal((1.5f, 2.5f, 2f, 1f), (points[1].MinVelocity, points[1].MaxVelocity, points[1].MeanVelocity, points[1].DeltaVelocity));
                Assert.Equal((2, 90f, 0), (points[1].CompassMegHCount, points[1].CompassMegHAverage, points[1].AccelerometerXCount));

                await _app.BlockManagementService.SyncBlock(details, null);

                JObject tracks = server.Layer("Tracks_VRM102", 0);
                List<JToken> sent = tracks["features"].Where(f => (string)f["attributes"]["TrackID"] == trackId).ToList();
                Assert.Equal(95.0, (double)sent.Single(f => (int)f["attributes"]["PointIndex"] == 1)["attributes"]["MeanHeading"]);
                long first = (long)sent.Single(f => (int)f["attributes"]["PointIndex"] == 0)["attributes"]["OBJECTID"];
                // The first point of the track carries a zip attachment, whose sensor.protobuf
                // entry has the track id as its comment.
                JToken attachment = tracks["attachments"].Single(a => (long)a["parentObjectId"] == first);
                using (var zip = new ZipFile(new MemoryStream(server.Attachment("Tracks_VRM102", 0, (long)attachment["id"]))))
                {
                    Assert.Equal(trackId, zip.GetEntry("sensor.protobuf").Comment);
                }
                // The sync sends every unsynced point of the block, including any that were
                // pending before this test, so the count drops to zero.
                Assert.Equal(0, details.UnsyncedTrackCount);
            }
            finally
            {
                RestoreSettings();
            }
        }

        [Fact]
        public void OnlyAnAccurateLocationFarAndLateEnoughAfterTheLastPointIsRecordedAndEachRunIsATrack()
        {
            // A one-second interval; the Thread.Sleep(1100) below is what lets a later fix pass
            // it.
            TestApp.Start(s => s.GEOLOCATION_TRACK_INTERVAL = 1);
            BlockModel block = StorageTests.SampleBlock("R-1");
            _app.DatabaseAccessService.SaveBlock(block);
            MapViewModel vm = new MapViewModel(block);
            Location At(double longitude, double accuracy) => new Location(DateTimeOffset.Now, new MapPoint(longitude, 0, SpatialReferences.Wgs84), accuracy, accuracy, 1, 90, false);
            try
            {
                vm.Tracking = true;
                // Expected trace: accuracy 10 is rejected, while accuracy 3 at 0 is kept as point
                // 0. Longitude 0.0001 comes too soon. After the sleep, 0.00002 (about 2.2 m away)
                // is too near, and 0.0001 (about 11.1 m) becomes point 1.
                vm.Location = At(0, 10);
                vm.Location = At(0, 3);
                vm.Location = At(0.0001, 3);
                Thread.Sleep(1100);
                vm.Location = At(0.00002, 3);
                vm.Location = At(0.0001, 3);
                vm.Tracking = false;
                // This fix arrives while tracking is off, so it is not recorded.
                vm.Location = At(0.0003, 3);
                vm.Tracking = true;
                // Turning tracking back on starts a new track; this fix is its point 0 at 0.0005°
                // ≈ 55.7 m, recorded right away.
                vm.Location = At(0.0005, 3);

                // Keeping only the signed-in user's points leaves out other points stored in the
                // sample block; the groups come out in their first-seen order, oldest track first.
                var tracks = _app.DatabaseAccessService.LoadBlock(block.Details).UnsyncedTracks.Where(t => t.UserID == "anna").GroupBy(t => t.TrackID).ToList();
                Assert.Equal(new[] { 0.0, 11.1 }, tracks[0].OrderBy(t => t.PointIndex).Select(t => Math.Round(t.X, 1)));
                Assert.Equal((0, 55.7), (tracks[1].Single().PointIndex, Math.Round(tracks[1].Single().X, 1)));
                Assert.Equal(3, block.Details.UnsyncedTrackCount);
                Assert.Equal(3, vm.GraphicLayers.Single(l => l.Key == MapViewModel.UnsyncedTracksLayerName).Value.Graphics.Count);
            }
            finally
            {
                vm.Dispose();
                RestoreSettings();
            }
        }

        [Fact]
        public void APositionInsideNearTheEdgeAndOutsideClearsWarnsAndAlertsWithItsSound()
        {
            // A 50 m buffer: 13.2035 is well inside the block, 13.2005 lies within 50 m of its
            // edge, and 13.199 is outside it.
            HostConsole host = OpenMap("VRM-101", s => s.ALARM_BUFFER = 50, out MapViewModel vm);
            Silence();
            try
            {
                host.Execute("gps 13.2035 59.9515");
                Assert.Equal(AlarmStatus.Clear, vm.AlarmStatus);
                host.Execute("gps 13.2005 59.9515");
                Assert.Equal(AlarmStatus.Warning, vm.AlarmStatus);
                Assert.Contains($"_bodyLabel \"{AppResources.YouAreWithIn} 50 m {AppResources.OfTheBlockBoundary}\"", host.Show());
                Assert.True(Played("audio-warning.mp3"));
                host.Execute("gps 13.199 59.9515");
                Assert.Equal(AlarmStatus.Alert, vm.AlarmStatus);
                Assert.Contains($"_titleLabel \"{AppResources.AlertMP}\"", host.Show());
                Assert.True(Played("audio-alert.mp3"));
                host.Execute("gps 13.2035 59.9515");
                // Going back inside removes the popup that the alert showed.
                Assert.DoesNotContain("_warningPopUpView", host.Show());
            }
            finally
            {
                RestoreSettings();
            }
        }

        [Fact]
        public void SnoozeSilencesTheAlarmForItsMinutesThenItResumes()
        {
            HostConsole host = OpenMap("VRM-101", null, out MapViewModel vm);
            // Calling the private timer handler directly stands in for one real second per call,
            // so the test does not have to wait minutes.
            MethodInfo tick = typeof(MapViewModel).GetMethod("OnTimerTick", BindingFlags.Instance | BindingFlags.NonPublic);

            host.Execute("gps 13.199 59.9515");
            host.Execute("tap " + AppResources.Snooze);
            // A snooze lasts five minutes, and the counter counts down whole minutes.
            Assert.Equal(5, vm.AlarmSnoozeCounter);
            Assert.DoesNotContain("_warningPopUpView", host.Show());
            // Sixty ticks make one minute, taking the counter from 5 to 4; 240 more ticks bring it
            // to 0.
            for (int second = 0; second < 60; second++)
            {
                tick.Invoke(vm, new object[] { null });
            }
            Assert.Equal(4, vm.AlarmSnoozeCounter);
            for (int second = 0; second < 240; second++)
            {
                tick.Invoke(vm, new object[] { null });
            }
            Assert.Equal(0, vm.AlarmSnoozeCounter);
            // When the snooze ends, the alert popup appears again while the position is still
            // outside the block.
            TestApp.WaitFor(host, $"_titleLabel \"{AppResources.AlertMP}\"");

            // Five more minutes keep an indefinite pause indefinite.
            host.Execute("tap Menu");
            host.Execute("tap " + AppResources.Alarms);
            host.Execute("tap " + AppResources.Indefinitely);
            host.Execute("tap +5 Minutes");
            Assert.Equal(int.MaxValue, vm.AlarmSnoozeCounter);
        }

        [Fact]
        public void TheAlarmPanelsSwitchesAreTheSettingsThePopupFollows()
        {
            HostConsole host = OpenMap("VRM-101", s => s.ALARM_REPEAT_INTERVAL = 1, out MapViewModel vm);
            try
            {
                host.Execute("tap Menu");
                host.Execute("tap " + AppResources.Alarms);
                // The first tap turns the popup setting off, so the next alert changes no page;
                // the second tap turns it back on and the alert shows.
                host.Execute("tap {AlarmDisplayWindow}");
                host.Execute("gps 13.199 59.9515");
                Assert.DoesNotContain("_warningPopUpView", host.Show());
                host.Execute("tap {AlarmDisplayWindow}");
                Assert.Contains($"_titleLabel \"{AppResources.AlertMP}\"", host.Show());
                Assert.True(Played("audio-alert.mp3"));

                // Muting changes the saved setting itself, not only the panel.
                host.Execute("tap {AlarmMute}");
                Assert.True(_app.Settings.ALARM_MUTE);
                Silence();
                // Waiting longer than the one-second repeat interval gives the alarm time to
                // repeat; while muted, no new sound may start.
                Thread.Sleep(1500);
                Assert.False(Player("audio-alert.mp3").IsPlaying);
            }
            finally
            {
                RestoreSettings();
            }
        }
    }
}
