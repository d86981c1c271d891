using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using OpTracker2.Constants;
using Serilog;
using Serilog.Events;

namespace Beldalor.Utils
{
    /// <summary>
    /// The app's event and error log. Every entry goes through Serilog to a daily file in the
    /// app's private folder; tracked events and errors also go to AppCenter.
    /// </summary>
    public static class Metrics
    {
        static Metrics()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(LocalStorageConstants.PrivateFolderPath, "logs", "optracker-.log"), rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
        }

        public static void TrackEvent(string eventName)
        {
            TrackEvent(eventName, null, null);
        }

        public static void TrackEvent(string eventName, string key, string value)
        {
            LogEvent(eventName, key, value);
            Analytics.TrackEvent(eventName, key == null ? null : new Dictionary<string, string> { { key, value } });
        }

        public static bool LogEvent(string eventName, string key = null, string value = null, LogEventLevel eventLevel = LogEventLevel.Information)
        {
            return LogEvent(eventName, key == null && value == null ? null : new Dictionary<string, string> { { key ?? "", value } }, eventLevel);
        }

        public static bool LogEvent(string eventName, Dictionary<string, string> properties, LogEventLevel level = LogEventLevel.Information)
        {
            string details = properties == null ? "" : " " + string.Join(", ", properties);
            Log.Write(level, "{EventName}{Details}", eventName, details);
            return true;
        }

        public static void TrackError(Exception exception)
        {
            Log.Error(exception, "Error");
            Crashes.TrackError(exception);
        }

        /// <summary>
        /// The attachments of a crash report: the settings the app ran with.
        /// </summary>
        public static IEnumerable<ErrorAttachmentLog> GetErrorAttachments(ErrorReport report, string settings)
        {
            return new[] { ErrorAttachmentLog.AttachmentWithText(settings, "settings.txt") };
        }
    }
}
