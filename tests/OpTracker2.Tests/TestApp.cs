using System;
using System.Collections.ObjectModel;
using System.Threading;
using OpTracker2.Host;
using System.Linq;
using OpTracker2.Models;
using OpTracker2.Pages;
using Xunit;

namespace OpTracker2.Tests
{
    /// <summary>
    /// Starts the app through the host, as the start command does, pointed at the server
    /// replacement; auto-sync is off unless a test turns it on.
    /// </summary>
    internal static class TestApp
    {
        public static HostConsole Start(Action<SettingsModel> settings = null)
        {
            _ = TestServer.Instance;
            // The app loads the stored blocks when it is created; the list starts empty as in a new process.
            AppModel.Instance.BlockDetails = new ObservableCollection<BlockDetailsModel>();
            AppModel.Instance.Settings.AUTOSYNC_FOREGROUND_TIMEOUT = 0;
            settings?.Invoke(AppModel.Instance.Settings);
            AppModel.Instance.SaveSettings();
            return HostConsole.Start();
        }

        /// <summary>
        /// Opens a stored block's map as the app does behind its licence check (My Blocks' Load
        /// Block): the block is loaded and its map page shown over the current page.
        /// </summary>
        public static MapPage OpenMap(HostConsole host, string blockId)
        {
            BlockDetailsModel details = AppModel.Instance.BlockDetails.First(b => b.BlockID == blockId);
            BlockModel block = AppModel.Instance.BlockManagementService.LoadBlockModel(details, null).Result;
            MapPage map = host.Ui.Invoke(() => new MapPage(block));
            host.Ui.Invoke(() => host.App.MainPage.Navigation.PushModalAsync(map));
            host.Settle();
            return map;
        }

        /// <summary>
        /// Shows the page until it holds the text, for up to the given seconds; with okAlerts,
        /// alerts that only inform (an OK button) are answered on the way.
        /// </summary>
        public static string WaitFor(HostConsole host, string text, int seconds = 20, bool okAlerts = false)
        {
            string page = host.Show();
            for (int i = 0; i < seconds * 10 && !page.Contains(text); i++)
            {
                if (okAlerts && page.Contains("ALERT") && page.Contains("[OK]"))
                {
                    host.Execute("answer OK");
                }
                Thread.Sleep(100);
                page = host.Show();
            }
            Assert.True(page.Contains(text), page);
            return page;
        }
    }
}
