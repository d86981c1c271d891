/*
 * Checks the My Blocks start page through HostConsole commands: where a new user is sent, column
 * sorting, deleting a block with its database file, syncing selected blocks to TestServer,
 * automatic sync after a timeout, and how the licence check affects the buttons. Blocks are saved
 * straight into storage through the shared AppModel, or created from the test server by
 * RecordTrackOn, before the app starts so that its list includes them. Other test classes add
 * blocks to the same store, so rows are located by block ID rather than by assumed positions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OpTracker2.Constants;
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using Xamarin.Forms;
using Xunit;

namespace OpTracker2.Tests
{
    public class MyBlocksTests
    {
        private static readonly AppModel _app = AppModel.Instance;

        /// <summary>
        /// Saves each sample block before the app starts so My Blocks lists them, and sets a user
        /// name so the app stays on My Blocks instead of opening AddBlock.
        /// </summary>
        private static HostConsole StartWithBlocks(params string[] blockIds)
        {
            foreach (string blockId in blockIds)
            {
                _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock(blockId));
            }
            return TestApp.Start(s => s.AGOL_USERNAME = "forester");
        }

        [Fact]
        public void TheAppStartsOnMyBlocksAndSendsANewUserToAddBlock()
        {
            // Kept so the finally block can restore the user name for later tests.
            string user = _app.Settings.AGOL_USERNAME;
            try
            {
                // An empty AGOL user name is the new-user case.
                HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "");

                var navigation = Assert.IsType<NavigationPage>(host.App.MainPage);
                Assert.IsType<MyBlocksPage>(navigation.RootPage);
                // AddBlock is pushed over MyBlocksPage, which stays the navigation root.
                Assert.IsType<AddBlock>(host.TopPage());
            }
            finally
            {
                _app.Settings.AGOL_USERNAME = user;
                _app.SaveSettings();
            }
        }

        [Fact]
        public void TappingAColumnHeaderSortsTheRowsBothWays()
        {
            HostConsole host = StartWithBlocks("M-1", "M-2", "M-3");

            // The first tap sorts IDs descending and the second ascending; the whole list is
            // compared, including blocks stored by other tests.
            host.Execute("tap _blockIdHeader");
            Assert.Equal(_app.BlockDetails.Select(b => b.BlockID).OrderByDescending(b => b), _app.BlockDetails.Select(b => b.BlockID));
            host.Execute("tap _blockIdHeader");
            Assert.Equal(_app.BlockDetails.Select(b => b.BlockID).OrderBy(b => b), _app.BlockDetails.Select(b => b.BlockID));
            // ListView row 0 shows the first item of the reordered collection.
            Assert.Contains("[0] " + _app.BlockDetails[0].BlockID, host.Show());
        }

        [Fact]
        public void DeletingASelectedBlockRemovesIt()
        {
            HostConsole host = StartWithBlocks("X-1");
            // The row is looked up because blocks from other tests share the list.
            int row = _app.BlockDetails.IndexOf(_app.BlockDetails.Single(b => b.BlockID == "X-1"));

            host.Execute("row ListView " + row);
            host.Execute("tap _deleteBlockButton");
            // Delete asks for confirmation first; the block is removed only after Yes.
            Assert.Contains("ALERT", host.Show());
            host.Execute("answer Yes");

            Assert.DoesNotContain(_app.BlockDetails, b => b.BlockID == "X-1");
            // Each block has its own database file, named ellevik_op_tracker_data_<BlockID>.db,
            // which deletion removes.
            Assert.False(File.Exists(Path.Combine(LocalStorageConstants.PrivateFolderPath, "ellevik_op_tracker_data_X-1.db")));
        }

        /// <summary>
        /// Takes the block's details from the server list for the company, creates the block
        /// locally and waits for it, then stores one unsynced track point under the given track ID
        /// for a later sync to send.
        /// </summary>
        private static void RecordTrackOn(string blockId, string trackId)
        {
            BlockDetailsModel details = _app.BlockManagementService.GetBlockDetailsFromServer(_app.Settings.COMPANY).Result.Single(b => b.BlockID == blockId);
            _app.BlockManagementService.CreateNewBlock(details, null).Wait();
            _app.BlockManagementService.SaveUnsyncedTracksToLocalDB(details, new UnsyncedTrackFeatureModel
            {
                X = 1470900, Y = 8376400, UserID = "anna", TrackID = trackId, PointIndex = 0, DateUTC = DateTime.UtcNow, TimeUTC = "10:00:00"
            });
        }

        /// <summary>
        /// Looks in layer 0 of the block's track service, whose name drops the hyphens: VRM-101
        /// reads Tracks_VRM101.
        /// </summary>
        private static bool ServerHasTrack(string blockId, string trackId)
        {
            return TestServer.Instance.Layer("Tracks_" + blockId.Replace("-", ""), 0)["features"].Any(f => (string)f["attributes"]["TrackID"] == trackId);
        }

        [Fact]
        public void SyncSendsTheSelectedBlocksDespiteTheDeactivatedRegistration()
        {
            // Reads TestServer.Instance before anything talks to the server; the value is
            // discarded.
            _ = TestServer.Instance;
            RecordTrackOn("VRM-101", "T-button");
            HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "forester");

            host.Execute("row ListView " + _app.BlockDetails.IndexOf(_app.BlockDetails.First(b => b.BlockID == "VRM-101")));
            host.Execute("tap _syncBlockButton");

            // Waits for the success status and answers any OK alerts on the way.
            TestApp.WaitFor(host, "_statusLabel \"" + AppResources.SyncSuccessMsg, okAlerts: true);
            Assert.True(ServerHasTrack("VRM-101", "T-button"));

            // A registration that cannot be reached stops the sync with its message.
            string functions = _app.Settings.FUNCTIONS_URL;
            try
            {
                // Nothing answers at this address, so the registration call fails.
                _app.Settings.FUNCTIONS_URL = "http://127.0.0.1:9";
                host.Execute("row ListView " + _app.BlockDetails.IndexOf(_app.BlockDetails.First(b => b.BlockID == "VRM-101")));
                host.Execute("tap _syncBlockButton");
                // By the time the registration alert appears, the progress overlay must already be
                // gone.
                Assert.DoesNotContain("ProgressBarOverlay", TestApp.WaitFor(host, $"ALERT \"{AppResources.UserRegistrationTitle}\""));
            }
            finally
            {
                _app.Settings.FUNCTIONS_URL = functions;
            }
        }

        [Fact]
        public void AutoSyncSendsPendingBlocksWhenTheTimeoutHasPassed()
        {
            _ = TestServer.Instance;
            RecordTrackOn("VRM-102", "T-auto");

            HostConsole host = TestApp.Start(s =>
            {
                s.AGOL_USERNAME = "forester";
                // The last success is set 13 hours back, past the timeout of 12, so a sync is due
                // once the app starts.
                s.AUTOSYNC_FOREGROUND_TIMEOUT = 12;
                s.LAST_SUCCESSFULY_SYNC = DateTime.UtcNow.AddHours(-13).ToBinary();
            });

            // Polls for up to 300 × 100 ms = 30 s until the stored last-sync time falls within the
            // last minute, which shows that the automatic sync finished.
            for (int i = 0; i < 300 && DateTime.FromBinary(_app.Settings.LAST_SUCCESSFULY_SYNC) < DateTime.UtcNow.AddMinutes(-1); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(ServerHasTrack("VRM-102", "T-auto"));
            // The status label names the sync as an automatic one.
            Assert.Contains("_statusLabel \"Auto sync", host.Show());
        }

        [Fact]
        public void TheLicenceCheckLeavesLoadBlockInactive()
        {
            HostConsole host = StartWithBlocks("L-1");
            // Gives the licence check a second to finish before the row is selected.
            host.Execute("wait 1");

            host.Execute("row ListView " + _app.BlockDetails.IndexOf(_app.BlockDetails.Single(b => b.BlockID == "L-1")));

            string page = host.Show();
            // Load Block is left inactive while Sync stays active for the same selected row.
            Assert.Contains("_loadBlockButton \"Load Block\" [inactive]", page);
            Assert.DoesNotContain("_syncBlockButton \"Sync\" [inactive]", page);
        }
    }
}
