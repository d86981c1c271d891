/*
 * Runs one end-to-end pass through the map page with HostConsole. The map must keep working after
 * a modal page is shown and closed, show a GPS fix in UTM, switch between its panels and exit to
 * MyBlocksPage. After the exit, a stop-code request must cause no failure text and no new UI
 * error.
 */
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using OpTracker2.Services;
using VALNENO.TorteVo.Communication.Data;
using Xamarin.Forms;
using Xunit;

namespace OpTracker2.Tests
{
    public class MapPageTests
    {
        [Fact]
        public void TheMapShowsThePositionInUtmOpensItsPanelsAndExits()
        {
            AppModel.Instance.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("P-1"));
            // A saved colour theme that names none falls back to the first.
            HostConsole host = TestApp.Start(s => (s.AGOL_USERNAME, s.COLOR_THEME) = ("forester", ""));
            MapPage map = TestApp.OpenMap(host, "P-1");
            // A page shown over the map and closed again leaves the map working.
            int errors = host.Ui.Errors.Count;
            host.Ui.Invoke(() => host.App.MainPage.Navigation.PushModalAsync(new ContentPage()));
            host.Settle();
            host.Execute("back");

            // Longitude 13.2031 lies in UTM zone 33 (12° to 18° E) and the latitude is north, so
            // the page must show 33N, easting 399633.7 and northing 6647338.9.
            host.Execute("gps 13.2031 59.9512 1.5 90");
            host.Execute("tap Menu");
            host.Execute("tap " + AppResources.TrackingInfo);
            string page = host.Show();
            Assert.Contains("Label \"399633.7\"", page);
            Assert.Contains("Label \"6647338.9\"", page);
            Assert.Contains("Label \"33N\"", page);

            host.Execute("tap " + AppResources.Layers);
            Assert.Contains("MapLayerView _layerView", host.Show());
            // Opening the layers panel must leave the info panel closed.
            Assert.DoesNotContain("MapInfoView _infoView", host.Show());

            host.Execute("tap " + AppResources.Exit);
            host.Execute("answer " + AppResources.Yes);
            Assert.IsType<MyBlocksPage>(host.TopPage());

            // The map closed answers no stop-code request.
            host.Ui.Invoke(() => MessagingCenter.Send(TorteVoService.Instance, TorteVoService.STOP_CODE_REQUESTED, new StopCodeGetData()));
            host.Execute("wait 1");
            Assert.DoesNotContain("Device Failure", host.Show());
            Assert.Equal(errors, host.Ui.Errors.Count);
            // MessagingCenter holds its subscribers weakly. Keeping the page alive to this point
            // means it is not garbage collection that makes the closed map stay silent.
            System.GC.KeepAlive(map);
        }
    }
}
