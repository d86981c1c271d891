using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using Xunit;

namespace OpTracker2.Tests
{
    public class MapPageTests
    {
        [Fact]
        public void TheMapShowsThePositionInUtmOpensItsPanelsAndExits()
        {
            AppModel.Instance.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("P-1"));
            HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "forester");
            TestApp.OpenMap(host, "P-1");

            host.Execute("gps 13.2031 59.9512 1.5 90");
            host.Execute("tap Menu");
            host.Execute("tap " + AppResources.TrackingInfo);
            string page = host.Show();
            Assert.Contains("Label \"399633.7\"", page);
            Assert.Contains("Label \"6647338.9\"", page);
            Assert.Contains("Label \"33N\"", page);

            host.Execute("tap " + AppResources.Layers);
            Assert.Contains("MapLayerView _layerView", host.Show());
            Assert.DoesNotContain("MapInfoView _infoView", host.Show());

            host.Execute("tap " + AppResources.Exit);
            host.Execute("answer " + AppResources.Yes);
            Assert.IsType<MyBlocksPage>(host.TopPage());
        }
    }
}
