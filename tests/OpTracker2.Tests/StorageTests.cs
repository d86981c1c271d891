/*
 * Checks local storage through the shared AppModel: settings saved and reloaded, including a
 * settings row from a narrower table; a whole block written and read back; a failing block save;
 * block deletion; and repeated saves of one geo note. SampleBlock builds the block that the other
 * test classes also save, with one of each stored part, so those tests and these work on the same
 * shape of data. The tests reach the databases through DatabaseAccessService and
 * BlockManagementService, and one test opens the settings database file directly with SQLite.
 */
using System;
using System.IO;
using System.Linq;
using Esri.ArcGISRuntime.Geometry;
using OpTracker2.Constants;
using OpTracker2.Models;
using Xunit;

namespace OpTracker2.Tests
{
    public class StorageTests
    {
        private static readonly AppModel _app = AppModel.Instance;

        /// <summary>
        /// Wraps raw geometry and attribute JSON in a FeatureModel, the form storage keeps them in.
        /// </summary>
        private static FeatureModel Feature(string geometryJson, string attributeJson)
        {
            return new FeatureModel { GeometryJson = geometryJson, AttributeJson = attributeJson };
        }

        /// <summary>
        /// A point geo note by anna in wkid 102100, marked unsynced.
        /// </summary>
        private static GeoNotesFeatureModel Note(string noteId, string comment)
        {
            return new GeoNotesFeatureModel(null, -1, "Nest", "anna", DateTimeOffset.UtcNow, comment, noteId, 0,
                "{\"x\":1500.5,\"y\":7000.25,\"spatialReference\":{\"wkid\":102100}}") { IsSyned = 0 };
        }

        /// <summary>
        /// Builds a block with a polygon boundary, a Roads layer with a renderer and two lines, two
        /// synced points of track T-1, one unsynced point of T-2 carrying sensor fields, and note
        /// N-1.
        /// </summary>
        internal static BlockModel SampleBlock(string blockId)
        {
            var block = new BlockModel { Details = new BlockDetailsModel { BlockID = blockId, Forest = "North", Status = "ready" } };
            block.Boundary = new FeatureLayerModel(LayerConstants.BoundaryLayerName);
            // The boundary's Block_ID attribute repeats the block ID.
            block.Boundary.FeatureModels.Add(Feature("{\"rings\":[[[0,0],[0,100],[100,100],[0,0]]],\"spatialReference\":{\"wkid\":102100}}", "{\"Block_ID\":\"" + blockId + "\"}"));
            var roads = new FeatureLayerModel("Roads") { RendererJson = "{\"type\":\"simple\",\"symbol\":{\"type\":\"esriSLS\",\"style\":\"esriSLSSolid\",\"color\":[120,80,40,255],\"width\":2}}" };
            roads.FeatureModels.Add(Feature("{\"paths\":[[[0,0],[50,50]]],\"spatialReference\":{\"wkid\":102100}}", "{\"Name\":\"Road 1\"}"));
            roads.FeatureModels.Add(Feature("{\"paths\":[[[50,50],[90,10]]],\"spatialReference\":{\"wkid\":102100}}", "{\"Name\":\"Road 2\"}"));
            block.SecondaryLayers.Add(roads);
            block.SyncedTracks.Add(new SyncedTrackFeatureModel(10, 20, 1, "T-1", 0, "anna", new DateTime(2026, 5, 1, 8, 0, 0)));
            block.SyncedTracks.Add(new SyncedTrackFeatureModel(11, 21, 2, "T-1", 1, "anna", new DateTime(2026, 5, 1, 8, 0, 5)));
            block.UnsyncedTracks.Add(new UnsyncedTrackFeatureModel
            {
                X = 12, Y = 22, UserID = "bo", TrackID = "T-2", PointIndex = 0, DateUTC = new DateTime(2026, 5, 2, 9, 0, 0), TimeUTC = "09:00:00",
                MeanHeading = 90, HeadingCount = 4, MeanVelocity = 1.5f, VelocityCount = 3, AccelerometerXCount = 5, MachineSwath = 10
            });
            block.GeoNotes.Add(Note("N-1", "Nest"));
            return block;
        }

        [Fact]
        public void SettingsSurviveSaveAndLoadAndAStoredRowMissingNewerFieldsGetsTheirDefaults()
        {
            // Kept to compare after the reload and to write back at the end.
            SettingsModel before = _app.Settings;
            _app.Settings.ALARM_BUFFER = 75;
            _app.SaveSettings();
            _app.LoadSettings();
            // LoadSettings replaces the settings object rather than updating it.
            Assert.NotSame(before, _app.Settings);
            Assert.Equal((before.COMPANY, 75.0), (_app.Settings.COMPANY, _app.Settings.ALARM_BUFFER));

            string path = Path.Combine(LocalStorageConstants.PrivateFolderPath, "ellevik_op_tracker_config.db");
            using (var db = new SQLite.SQLiteConnection(path))
            {
                // Replaces the table with one holding only ID, COMPANY and KPI_UTILIZATION, a row
                // missing the newer columns.
                db.Execute("DROP TABLE SettingsModel");
                db.Execute("CREATE TABLE SettingsModel (ID integer primary key, COMPANY varchar, KPI_UTILIZATION integer)");
                db.Execute("INSERT INTO SettingsModel (ID, COMPANY, KPI_UTILIZATION) VALUES (1, 'Old Co', 0)");
            }
            // Loading this narrow row keeps its two values and gives each missing field the
            // default that a new SettingsModel has.
            _app.LoadSettings();

            var defaults = new SettingsModel();
            Assert.Equal("Old Co", _app.Settings.COMPANY);
            // KPI_UTILIZATION stored as the integer 0 reads back as false.
            Assert.False(_app.Settings.KPI_UTILIZATION);
            Assert.Equal(defaults.TORTEVO_II_IP, _app.Settings.TORTEVO_II_IP);
            Assert.Equal(defaults.AUTOSYNC_UNSYNCED_ONLY, _app.Settings.AUTOSYNC_UNSYNCED_ONLY);
            Assert.Equal(defaults.MIN_ACCURACY, _app.Settings.MIN_ACCURACY);
            Assert.Equal(defaults.ALARM_REPEAT_WARNING, _app.Settings.ALARM_REPEAT_WARNING);

            // Writes the earlier settings object back through the service and reloads it for later
            // tests.
            _app.DatabaseAccessService.SaveSettings(before);
            _app.LoadSettings();
        }

        [Fact]
        public void SavedBlockComesBackWhole()
        {
            _app.DatabaseAccessService.SaveBlock(SampleBlock("S-1"));

            // Finds the stored details by ID, then loads the full block from them.
            BlockModel loaded = _app.DatabaseAccessService.LoadBlock(_app.DatabaseAccessService.LoadAllBlockDetails().Single(b => b.BlockID == "S-1"));

            Assert.Equal(GeometryType.Polygon, loaded.Boundary.FeatureModels.Single().GetGeometryAsGeometry().GeometryType);
            // The first attribute of each road is its Name, and the roads come back in saved
            // order.
            Assert.Equal(new[] { "Road 1", "Road 2" }, loaded.SecondaryLayers.Single().FeatureModels.Select(f => f.GetAttributesAsKeyValuePair()[0].Value));
            Assert.Equal(new[] { 0, 1 }, loaded.SyncedTracks.Select(t => t.PointIndex));
            UnsyncedTrackFeatureModel track = loaded.UnsyncedTracks.Single();
            // The counts and sensor values of the unsynced point come back unchanged.
            Assert.Equal(("T-2", 4, 3, 90f, 5, 10f), (track.TrackID, track.HeadingCount, track.VelocityCount, track.MeanHeading, track.AccelerometerXCount, track.MachineSwath));
            Assert.Equal("N-1", loaded.GeoNotes.Single().NoteID);

            // A save whose insert fails keeps the stored block.
            BlockModel failing = SampleBlock("S-1");
            // A null boundary makes the save throw.
            failing.Boundary = null;
            Assert.ThrowsAny<Exception>(() => _app.DatabaseAccessService.SaveBlock(failing));
            // The S-1 block saved above still has both synced points, so the failed save left it
            // as it was.
            Assert.Equal(2, _app.DatabaseAccessService.LoadBlock(loaded.Details).SyncedTracks.Count);
        }

        [Fact]
        public void DeletingABlockRemovesItsRowAndItsFile()
        {
            _app.DatabaseAccessService.SaveBlock(SampleBlock("D-1"));
            // Refreshes the in-memory list so DeleteBlock is given the details the app would hold.
            _app.BlockDetails = _app.DatabaseAccessService.LoadAllBlockDetails();
            string file = Path.Combine(LocalStorageConstants.PrivateFolderPath, "ellevik_op_tracker_data_D-1.db");
            Assert.True(File.Exists(file));

            _app.BlockManagementService.DeleteBlock(_app.BlockDetails.Single(b => b.BlockID == "D-1"));

            // Deletion clears the in-memory list, the stored details and the block's own file.
            Assert.DoesNotContain(_app.BlockDetails, b => b.BlockID == "D-1");
            Assert.DoesNotContain(_app.DatabaseAccessService.LoadAllBlockDetails(), b => b.BlockID == "D-1");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AGeoNoteSavedTwiceIsOneRow()
        {
            BlockModel block = SampleBlock("G-1");
            _app.DatabaseAccessService.SaveBlock(block);

            // Both saves use NoteID N-2, and the second updates the first row rather than adding
            // one.
            _app.BlockManagementService.SaveGeoNotesToLocalDB(block.Details, Note("N-2", "Log pile"));
            _app.BlockManagementService.SaveGeoNotesToLocalDB(block.Details, Note("N-2", "Log pile, moved"));

            BlockModel loaded = _app.DatabaseAccessService.LoadBlock(block.Details);
            Assert.Equal("Log pile, moved", loaded.GeoNotes.Single(n => n.NoteID == "N-2").Comment);
            // Two notes: N-1 from the sample block and the single N-2.
            Assert.Equal(2, loaded.GeoNotes.Count);
            Assert.Equal(3, _app.DatabaseAccessService.LoadAllBlockDetails().Single(b => b.BlockID == "G-1").UnsyncedTrackCount);
        }
    }
}
