/*
 * Sets up the Xamarin.Forms app: the constructor loads map models, reconnects a service, builds
 * the XAML, initializes the ArcGIS runtime, loads a license and shows the blocks page in a
 * navigation stack. OnStart then wires crash reporting and analytics and tags the user. Sleep and
 * resume only record events.
 */
using System;
using OpTracker2.Models;
using OpTracker2.Services;
using Xamarin.Forms;
using Serilog;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Esri.ArcGISRuntime;
using Xamarin.Forms.Xaml;
using Beldalor.Utils;

namespace OpTracker2
{
    public partial class App : Application
    {
        /// <summary>
        /// Reads Serilog's global logger on each access, so it follows any later reassignment of
        /// Log.Logger.
        /// </summary>
        public static ILogger AppLog => Log.Logger;

        public App()
        {
            Metrics.TrackEvent("App Constructor");
            AppModel.Instance.LoadMapModels();
            TorteVoService.Instance.Reconnect();
            InitializeComponent();
            ArcGISRuntimeEnvironment.Initialize();
            AuthenticationService.Instance.LoadLicense();

            MainPage = new NavigationPage(new Pages.MyBlocksPage());
        }

        protected override void OnStart()
        {
            Metrics.TrackEvent("App OnStart");
            // The lambda reads Settings when a report is sent, not now, so attachments carry the
            // settings current at that time.
            Crashes.GetErrorAttachments = (ErrorReport report) =>
            {
                return Metrics.GetErrorAttachments(report, AppModel.Instance.Settings.ToString());
            };
            AppCenter.Start("android=<ANDROID_APP_SECRET>;" +
                  "uwp=<UWP_APP_SECRET>;" +
                  "ios=<IOS_APP_SECRET>;",
                  typeof(Crashes), typeof(Analytics));
            // Concatenating both names sets an ID if either is non-blank, e.g. AGOL empty and USER
            // "x" gives "AGOL=;USER=x".
            if (!String.IsNullOrWhiteSpace(AppModel.Instance.Settings.AGOL_USERNAME + AppModel.Instance.Settings.USER_NAME))
            {
                AppCenter.SetUserId("AGOL=" + AppModel.Instance.Settings.AGOL_USERNAME + ";USER=" + AppModel.Instance.Settings.USER_NAME);
            }
            AppModel.Instance.Sleeping = false;
        }

        protected override void OnSleep()
        {
            Metrics.TrackEvent("App OnSleep");
        }

        protected override void OnResume()
        {
            Metrics.TrackEvent("App OnResume");
        }
        
    }
}
