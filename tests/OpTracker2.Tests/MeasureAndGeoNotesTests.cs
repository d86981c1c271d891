/*
 * Drives the app through HostConsole text commands to check three map features end to end:
 * measuring distance and area, drawing and maintaining geo notes, and deriving the geo note layer
 * URLs from a service URL typed on Settings. Each test saves a sample block through the shared
 * AppModel, starts the app with TestApp.Start and opens the block's map. It then checks either the
 * page text from host.Show() or the rows read back from the block database. AppModel.Instance is
 * shared by all tests, so any settings a test changes are put back and saved in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using Esri.ArcGISRuntime.Geometry;
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using OpTracker2.ViewModel;
using Xunit;

namespace OpTracker2.Tests
{
    /// <summary>
    /// The sample block lies at (0, 0), where 0.001° of longitude is 111.32 m of the equator and a
    /// 0.001° square holds a² (1 - e²) (0.001°)² = 12309.07 m² of the WGS84 ellipsoid.
    /// </summary>
    public class MeasureAndGeoNotesTests
    {
        /// <summary>
        /// Shared singleton; settings and stored blocks written here are seen by every other test
        /// class, which is why settings edits are undone afterwards.
        /// </summary>
        private static readonly AppModel _app = AppModel.Instance;

        /// <summary>
        /// Sends one maptap per position, in the given order; each position is "x y" in degrees, so
        /// "0.001 0" is 0.001° east of the origin on the equator.
        /// </summary>
        private static void Taps(HostConsole host, params string[] positions)
        {
            foreach (string position in positions)
            {
                host.Execute("maptap " + position);
            }
        }

        [Fact]
        public void ALineFromMeAndAnAreaAreMeasuredOnTheEllipsoidInTheUnitsOfTheSettingsAndClosingClearsThem()
        {
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("G-1"));
            HostConsole host = TestApp.Start();
            try
            {
                TestApp.OpenMap(host, "G-1");
                // Puts the device at the origin, which is where a line measured from the current
                // position starts.
                host.Execute("gps 0 0");
                host.Execute("tap Menu");
                host.Execute("tap " + AppResources.Measure);
                host.Execute("tap Line");
                Taps(host, "0.001 0", "0.002 0");
                // The line runs from the GPS fix at (0, 0) through 0.001° to 0.002° east: 2 ×
                // 111.32 m = 222.64 m.
                Assert.Contains("Label \"222.64 m\"", host.Show());

                host.Execute("tap Area");
                Taps(host, "0 0", "0.001 0", "0.001 0.001", "0 0.001");
                Assert.Contains("Label \"12309.07 m²\"", host.Show());

                // The units are set on the settings object directly; the following Delete last
                // both removes a vertex and shows the result in the new units.
                _app.Settings.MeasureLength_Unit = "Feet";
                _app.Settings.MeasureArea_Unit = "Hectares";
                host.Execute("tap Delete last");
                // Dropping the last corner leaves the triangle (0,0), (0.001,0), (0.001,0.001),
                // half the square: 6154.5 m² ≈ 0.62 ha.
                Assert.Contains("Label \"0.62 ha\"", host.Show());
                host.Execute("tap Line");
                host.Execute("tap Delete last");
                // Switching back to Line keeps its vertices; removing the last leaves 0 to 0.001°,
                // 111.32 m, which is 111.32 / 0.3048 = 365.22 ft.
                Assert.Contains("Label \"365.22 ft\"", host.Show());

                // Tapping Measure twice closes and reopens the tool; the reading starts again at
                // zero, still shown in feet.
                host.Execute("tap " + AppResources.Measure);
                host.Execute("tap " + AppResources.Measure);
                Assert.Contains("Label \"0 ft\"", host.Show());
            }
            finally
            {
                // Restores the units the other tests expect and saves them.
                _app.Settings.MeasureLength_Unit = "Meters";
                _app.Settings.MeasureArea_Unit = "SquareMeters";
                _app.SaveSettings();
            }
        }

        [Fact]
        public void ANoteDrawnOnTheMapIsSavedReloadedWithItsBlockEditedByItsAuthorAndDeletedAfterConfirming()
        {
            BlockModel block = StorageTests.SampleBlock("G-2");
            // Adds a point note written by "bo", so the user "anna" started below is not its
            // author.
            block.GeoNotes.Add(new GeoNotesFeatureModel("{G-bo}", 7, "Nest", "bo", DateTimeOffset.UtcNow, "Owl", "N-bo", 0,
                new MapPoint(0.0007, 0.0007, SpatialReferences.Wgs84).ToJson()));
            _app.DatabaseAccessService.SaveBlock(block);
            HostConsole host = TestApp.Start(s => s.USER_NAME = "anna");
            BlockDetailsModel details = _app.BlockDetails.Single(b => b.BlockID == "G-2");
            // Reloads the block from its database on each call and returns the one note that is
            // neither the sample note N-1 nor bo's N-bo; Single throws if the drawing saved no row
            // or more than one.
            GeoNotesFeatureModel Stored() => _app.DatabaseAccessService.LoadBlock(details).GeoNotes.Single(n => n.NoteID != "N-1" && n.NoteID != "N-bo");

            MapPage map = TestApp.OpenMap(host, "G-2");
            // A save with nothing drawn yet must add no row, or Stored() would later find two
            // notes and throw.
            host.Ui.Invoke(() => ((MapViewModel)map.BindingContext).GeoNotesViewModel.SaveOrUpdateAttribute());
            host.Execute("tap Menu");
            host.Execute("tap " + AppResources.GeoNotes);
            host.Execute("tap Add");
            host.Execute("tap Polygon");
            host.Execute("type {GeoNotesViewModel.NewNoteComment} Wet ground");
            // Three taps outline the triangle (0.0001,0.0001), (0.0003,0.0001), (0.0003,0.0003).
            Taps(host, "0.0001 0.0001", "0.0003 0.0001", "0.0003 0.0003");
            host.Execute("tap Save");
            // IsSyned 0 marks the new row as not yet sent.
            Assert.Equal(("Wet ground", "Polygon", 0), (Stored().Comment, Stored().NoteGeometryType, Stored().IsSyned));
            Assert.Equal(1, ((MapViewModel)map.BindingContext).GeoNotesViewModel.BlockDetails.UnsyncedGeoNotesCount);

            // Leaving the map with Exit and confirming, then opening it again, makes the notes
            // come from storage rather than from the open page.
            host.Execute("tap " + AppResources.Exit);
            host.Execute("answer " + AppResources.Yes);
            TestApp.OpenMap(host, "G-2");
            host.Execute("tap Menu");
            host.Execute("tap " + AppResources.GeoNotes);
            host.Execute("tap Show/Hide");
            host.Execute("maptap 0.0007 0.0007");
            // bo's note is selected here, and Edit stays disabled for anna.
            Assert.Contains("IronIconButton \"Edit\" [disabled]", host.Show());
            // This point lies inside anna's triangle, which selects her note and enables Edit.
            host.Execute("maptap 0.00025 0.00015");
            Assert.Contains("Label \"Wet ground\"", host.Show());
            Assert.DoesNotContain("IronIconButton \"Edit\" [disabled]", host.Show());

            host.Execute("tap Edit");
            host.Execute("type {GeoNotesViewModel.NewNoteComment} Dry now");
            Taps(host, "0.0001 0.0001", "0.0005 0.0001", "0.0005 0.0005");
            host.Execute("tap Save");
            // The stored geometry is in metres: 0.0005° east is half of 111.32 m, so XMax rounds
            // to 55.66, which shows that the edit replaced the old shape.
            Assert.Equal(("Dry now", 55.66), (Stored().Comment, Math.Round(Stored().GetGeometryAsGeometry().Extent.XMax, 2)));

            // 0.0004° east lies only inside the edited triangle, so this tap finds the note by its
            // new shape.
            host.Execute("maptap 0.0004 0.0002");
            host.Execute("tap Delete");
            // Nothing changes before the confirmation is answered.
            Assert.Equal(0, Stored().Deleted);
            host.Execute("answer " + AppResources.Yes);
            // Deleting keeps the row and sets Deleted to 1, so Stored() still finds it.
            Assert.Equal(("Dry now", 1), (Stored().Comment, Stored().Deleted));
        }

        [Fact]
        public void TheGeoNotesServiceSetOnTheSettingsPageGivesItsPointLineAndPolygonLayers()
        {
            // Kept so the finally block can put the three layer URLs back.
            string[] urls = { _app.Settings.GEONOTES_POINT_URL, _app.Settings.GEONOTES_LINE_URL, _app.Settings.GEONOTES_POLYGON_URL };
            // With blank layer URLs, a filled polygon URL signals that the service was read.
            HostConsole host = TestApp.Start(s => s.GEONOTES_POINT_URL = s.GEONOTES_LINE_URL = s.GEONOTES_POLYGON_URL = "");
            try
            {
                host.Execute("tap Settings");
                host.Execute("type {GEONOTE_SERVICE_URL} " + TestServer.Services + "/GeoNotes/FeatureServer");
                // Leaving Settings starts the lookup; the URLs are filled in later, not before
                // back returns.
                host.Execute("back");
                // Polls for at most 100 × 100 ms = 10 s for the polygon URL to be set.
                for (int i = 0; i < 100 && _app.Settings.GEONOTES_POLYGON_URL == ""; i++)
                {
                    Thread.Sleep(100);
                }

                // Layers 0, 1 and 2 of the feature service become the point, line and polygon
                // URLs, in that order.
                Assert.Equal(new[] { "/0", "/1", "/2" }.Select(layer => TestServer.Services + "/GeoNotes/FeatureServer" + layer),
                    new[] { _app.Settings.GEONOTES_POINT_URL, _app.Settings.GEONOTES_LINE_URL, _app.Settings.GEONOTES_POLYGON_URL });
                // The URLs are also written to the settings database, not only held in memory.
                Assert.Equal(_app.Settings.GEONOTES_LINE_URL, _app.DatabaseAccessService.LoadSettings().GEONOTES_LINE_URL);
            }
            finally
            {
                (_app.Settings.GEONOTES_POINT_URL, _app.Settings.GEONOTES_LINE_URL, _app.Settings.GEONOTES_POLYGON_URL) = (urls[0], urls[1], urls[2]);
                _app.Settings.GEONOTE_SERVICE_URL = "";
                _app.SaveSettings();
            }
        }
    }
}
