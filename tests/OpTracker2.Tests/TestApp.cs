using System;
using System.Collections.ObjectModel;
using OpTracker2.Host;
using OpTracker2.Models;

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
    }
}
