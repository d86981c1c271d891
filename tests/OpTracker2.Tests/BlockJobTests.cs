/*
 * Calls BlockManagementService, AuthenticationService and DeviceRegistration directly against the
 * shared TestServer and checks both the server's JSON layers and the local database. Several tests
 * change a layer's JSON in place to build a case: dropping a field, forcing one record per page,
 * or renaming a block. Each restores the layer in a finally block or a later step, because the
 * server object lives for the whole process. Blocks added here stay in AppModel.Instance and its
 * database, so a later test may find VRM-101 already stored and reuses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using OpTracker2.Beldalor.Utils;
using OpTracker2.Models;
using OpTracker2.Services;
using Xunit;

namespace OpTracker2.Tests
{
    public class BlockJobTests
    {
        private static readonly AppModel _app = AppModel.Instance;

        private static BlockManagementService Blocks => _app.BlockManagementService;

        private static async Task<BlockDetailsModel> AddBlock(string blockId)
        {
            // Single throws when the block ID is not among the server's listed blocks, or when it
            // appears more than once.
            BlockDetailsModel details = (await Blocks.GetBlockDetailsFromServer(_app.Settings.COMPANY)).Single(b => b.BlockID == blockId);
            await Blocks.CreateNewBlock(details, null);
            return details;
        }

        [Fact]
        public async Task ReadyServerBlocksAreListedAndABoundaryLayerWithoutAFieldIsRefused()
        {
            var server = TestServer.Instance;
            // Only VRM-101 and VRM-102 are listed, in that order; any other block on the server
            // must be left out.
            Assert.Equal(new[] { "VRM-101", "VRM-102" }, (await Blocks.GetBlockDetailsFromServer(_app.Settings.COMPANY)).Select(b => b.BlockID));

            // fields is keyed by field name. Removing "Forest" makes the listing throw an
            // Exception whose message names {Forest}. The finally block puts the field back so
            // that later tests see the full layer.
            var fields = (JObject)server.Layer("BlockBoundary", 0)["fields"];
            JToken forest = fields["Forest"];
            fields.Remove("Forest");
            try
            {
                var error = await Assert.ThrowsAsync<Exception>(() => Blocks.GetBlockDetailsFromServer(_app.Settings.COMPANY));
                Assert.Contains("{Forest}", error.Message);
            }
            finally
            {
                fields["Forest"] = forest;
            }
        }

        [Fact]
        public async Task AnAddedBlockIsStoredWithItsBoundaryTracksNotesAndSecondaryLayer()
        {
            _ = TestServer.Instance;
            BlockDetailsModel details = await AddBlock("VRM-101");

            BlockModel block = await Blocks.LoadBlockModel(details, null);
            Assert.Contains(_app.BlockDetails, b => b.BlockID == "VRM-101");
            Assert.Equal("VRM-101", block.Boundary.FeatureModels.Single().GetAttributesAsKeyValuePair().First(a => a.Key == "Block_ID").Value);
            // Track T-101-0001 is stored as four synced records.
            Assert.Equal(4, block.SyncedTracks.Count(t => t.TrackID == "T-101-0001"));
            // The first set is the subset: every stored note ID must be one of N-0001, N-0002 or
            // N-0003.
            Assert.Subset(block.GeoNotes.Select(n => n.NoteID).ToHashSet(), new[] { "N-0001", "N-0002", "N-0003" }.ToHashSet());
            // Exactly one secondary layer is stored, and it holds two features.
            FeatureLayerModel roads = block.SecondaryLayers.Single();
            Assert.Equal(2, roads.FeatureModels.Count);
        }

        [Fact]
        public void NotesComePageByPageInObjectIdOrderUntilTheServerSaysNoneRemain()
        {
            JObject layer = TestServer.Instance.Layer("GeoNotes", 0);
            var first = (JObject)layer["features"][0]["attributes"];
            string user = (string)first["UserID"];
            (layer["maxRecordCount"], first["UserID"]) = (1, "zz");
            try
            {
                Task<System.Collections.Generic.List<GeoNotesFeatureModel>> notes = Blocks.ValidateAndDownloadGeoNotes(_app.Settings.GEONOTES_POINT_URL);
                // The 20-second limit means a paging loop that never ends fails the test instead
                // of hanging it.
                Assert.True(notes.Wait(TimeSpan.FromSeconds(20)));
                // The expected order is the layer's own feature order.
                Assert.Equal(layer["features"].Select(f => (string)f["attributes"]["NoteID"]), notes.Result.Select(n => n.NoteID));
            }
            finally
            {
                layer.Remove("maxRecordCount");
                first["UserID"] = user;
            }
        }

        [Fact]
        public async Task SyncUploadsRecordedTracksWithTheirZipAndNewNotesThenHoldsTheServersCopy()
        {
            var server = TestServer.Instance;
            BlockDetailsModel details = await AddBlock("VRM-102");
            // One unsynced track point and one note with IsSyned 0 are stored for VRM-102. The
            // sync must upload both.
            Blocks.SaveUnsyncedTracksToLocalDB(details, new UnsyncedTrackFeatureModel
            {
                X = 1470900, Y = 8376400, UserID = "anna", TrackID = "T-new", PointIndex = 0, DateUTC = DateTime.UtcNow, TimeUTC = "10:00:00", HeadingCount = 2, VelocityCount = 2
            });
            Blocks.SaveGeoNotesToLocalDB(details, new GeoNotesFeatureModel(null, -1, "Nest", "anna", DateTimeOffset.UtcNow, "Eagle", "N-new", 0,
                "{\"x\":1470950,\"y\":8376450,\"spatialReference\":{\"wkid\":102100}}") { IsSyned = 0 });

            await Blocks.SyncBlock(details, null);

            JObject tracks = server.Layer("Tracks_VRM102", 0);
            JToken point = tracks["features"].Single(f => (string)f["attributes"]["TrackID"] == "T-new");
            // The uploaded point carries exactly one attachment. It is a zip whose sensor.protobuf
            // entry has the track ID as its comment.
            JToken attachment = tracks["attachments"].Single(a => (long)a["parentObjectId"] == (long)point["attributes"]["OBJECTID"]);
            using (var zip = new ZipFile(new MemoryStream(server.Attachment("Tracks_VRM102", 0, (long)attachment["id"]))))
            {
                Assert.Equal("T-new", zip.GetEntry("sensor.protobuf").Comment);
            }
            Assert.Single(server.Layer("GeoNotes", 0)["features"], f => (string)f["attributes"]["NoteID"] == "N-new");

            // After the sync, no unsynced tracks remain locally, T-new is among the synced tracks,
            // and the note's IsSyned is 2. The server also recorded a notification naming VRM-102.
            BlockModel local = _app.DatabaseAccessService.LoadBlock(details);
            Assert.Empty(local.UnsyncedTracks);
            Assert.Contains(local.SyncedTracks, t => t.TrackID == "T-new");
            Assert.Equal(2, local.GeoNotes.Single(n => n.NoteID == "N-new").IsSyned);
            Assert.Contains(server.Notifications, n => n["blockIds"] == "VRM-102");
        }

        [Fact]
        public async Task NotesSentByASyncThatFailsLaterAreNotSentAgain()
        {
            var server = TestServer.Instance;
            // VRM-101 is reused if an earlier test in this process already added it.
            BlockDetailsModel details = _app.BlockDetails.FirstOrDefault(b => b.BlockID == "VRM-101") ?? await AddBlock("VRM-101");
            Blocks.SaveGeoNotesToLocalDB(details, new GeoNotesFeatureModel(null, -1, "Log Pile", "anna", DateTimeOffset.UtcNow, "Spruce", "N-once", 0,
                "{\"x\":1470200,\"y\":8376000,\"spatialReference\":{\"wkid\":102100}}") { IsSyned = 0 });
            JToken blockId = server.Layer("BlockBoundary", 0)["features"].First(f => (string)f["attributes"]["Block_ID"] == "VRM-101")["attributes"]["Block_ID"];

            // Renaming the server's VRM-101 boundary makes this sync throw after the note N-once
            // has been sent. The rename is then undone so that the second sync succeeds.
            blockId.Replace("VRM-101-moved");
            await Assert.ThrowsAsync<Exception>(() => Blocks.SyncBlock(details, null));
            server.Layer("BlockBoundary", 0)["features"].First(f => (string)f["attributes"]["Block_ID"] == "VRM-101-moved")["attributes"]["Block_ID"] = "VRM-101";
            await Blocks.SyncBlock(details, null);

            // N-once exists on the server exactly once, so the second sync did not send it again.
            Assert.Single(server.Layer("GeoNotes", 0)["features"], f => (string)f["attributes"]["NoteID"] == "N-once");
        }

        [Fact]
        public async Task ARefreshTokenGetsANewAccessToken()
        {
            var server = TestServer.Instance;
            AuthenticationService.Instance.ClearCredentialsAsync();
            // A signed-in account is stored and its access token kept. The call to
            // GetAuthenticationToken that follows must return a different, refreshed token.
            string first = TestServer.SaveSignedInAccount(server.BaseUrl)["access_token"];

            string token = await AuthenticationService.Instance.GetAuthenticationToken();

            Assert.NotEqual(first, token);
            // The new token is the one registered with the ArcGIS AuthenticationManager for the
            // server's sharing/rest address. A portal opened there reports the user forester.
            Assert.Equal(token, ((TokenCredential)AuthenticationManager.Current.FindCredential(new Uri(server.BaseUrl + "/sharing/rest"))).Token);
            var portal = await Esri.ArcGISRuntime.Portal.ArcGISPortal.CreateAsync(new Uri(server.BaseUrl + "/sharing/rest"));
            Assert.Equal("forester", portal.User.UserName);
        }

        [Fact]
        public async Task DeviceRegistrationComesBackDeactivated()
        {
            var server = TestServer.Instance;

            RegistrationResponse response = await DeviceRegistration.RegisterDevice("forester", "Kq7Tn2Vx9bLmR4sD", "Ransby Skog AB", true);

            // The server answers the registration with Deactivated and records forester as the
            // user of its latest registration.
            Assert.Equal(ResponseStatus.Deactivated, response.DeviceStatus);
            Assert.Equal("forester", server.Registrations.Last()["user"]);
        }
    }
}
