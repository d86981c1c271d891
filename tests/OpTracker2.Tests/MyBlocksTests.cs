using System.IO;
using System.Linq;
using OpTracker2.Constants;
using OpTracker2.Host;
using OpTracker2.Models;
using OpTracker2.Pages;
using Xamarin.Forms;
using Xunit;

namespace OpTracker2.Tests
{
    public class MyBlocksTests
    {
        private static readonly AppModel _app = AppModel.Instance;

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
            string user = _app.Settings.AGOL_USERNAME;
            try
            {
                HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "");

                var navigation = Assert.IsType<NavigationPage>(host.App.MainPage);
                Assert.IsType<MyBlocksPage>(navigation.RootPage);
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

            host.Execute("tap _blockIdHeader");
            Assert.Equal(_app.BlockDetails.Select(b => b.BlockID).OrderByDescending(b => b), _app.BlockDetails.Select(b => b.BlockID));
            host.Execute("tap _blockIdHeader");
            Assert.Equal(_app.BlockDetails.Select(b => b.BlockID).OrderBy(b => b), _app.BlockDetails.Select(b => b.BlockID));
            Assert.Contains("[0] " + _app.BlockDetails[0].BlockID, host.Show());
        }

        [Fact]
        public void DeletingASelectedBlockRemovesIt()
        {
            HostConsole host = StartWithBlocks("X-1");
            int row = _app.BlockDetails.IndexOf(_app.BlockDetails.Single(b => b.BlockID == "X-1"));

            host.Execute("row ListView " + row);
            host.Execute("tap _deleteBlockButton");
            Assert.Contains("ALERT", host.Show());
            host.Execute("answer Yes");

            Assert.DoesNotContain(_app.BlockDetails, b => b.BlockID == "X-1");
            Assert.False(File.Exists(Path.Combine(LocalStorageConstants.PrivateFolderPath, "ellevik_op_tracker_data_X-1.db")));
        }

        [Fact]
        public void TheLicenceCheckLeavesLoadBlockInactive()
        {
            HostConsole host = StartWithBlocks("L-1");
            host.Execute("wait 1");

            host.Execute("row ListView " + _app.BlockDetails.IndexOf(_app.BlockDetails.Single(b => b.BlockID == "L-1")));

            string page = host.Show();
            Assert.Contains("_loadBlockButton \"Load Block\" [inactive]", page);
            Assert.DoesNotContain("_syncBlockButton \"Sync\" [inactive]", page);
        }
    }
}
