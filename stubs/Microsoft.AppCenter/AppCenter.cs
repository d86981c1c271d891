// Stand-in for Microsoft.AppCenter (+ Analytics, Crashes): no network; every call is written to
// the log through Serilog's static Log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AppCenter.Crashes;
using Serilog;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        // The app secret is not logged. With Crashes started, an unhandled exception is reported
        // together with the attachments the app's GetErrorAttachments callback gives.
        public static void Start(string appSecret, params Type[] services)
        {
            Log.Information("AppCenter.Start {Services}", services.Select(s => s.Name).ToArray());
            if (services.Contains(typeof(Crashes.Crashes)))
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashes.Crashes.ReportCrash((Exception)e.ExceptionObject);
            }
        }

        public static void SetUserId(string userId)
        {
            Log.Information("AppCenter.SetUserId {UserId}", userId);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Log.Information("Analytics.TrackEvent {Name} {@Properties}", name, properties);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public static class Crashes
    {
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            Log.Error(exception, "Crashes.TrackError {@Properties} {Attachments}", properties, Describe(attachments));
        }

        internal static void ReportCrash(Exception exception)
        {
            // Here the callback runs inside the unhandled-exception handler, and the crash is only
            // logged; App Center calls the callback when it sends the crash report on the app's
            // next start.
            var attachments = GetErrorAttachments?.Invoke(new ErrorReport(exception));
            Log.Fatal(exception, "Crashes: unhandled exception {Attachments}", Describe(attachments));
        }

        private static string[] Describe(IEnumerable<ErrorAttachmentLog> attachments)
        {
            return attachments?.Select(a => a.FileName + ": " + Encoding.UTF8.GetString(a.Data)).ToArray();
        }
    }

    public class ErrorReport
    {
        internal ErrorReport(Exception exception)
        {
            Id = Guid.NewGuid().ToString();
            AppErrorTime = DateTimeOffset.Now;
            StackTrace = exception.ToString();
        }

        public string Id { get; }
        public DateTimeOffset AppErrorTime { get; }
        public string StackTrace { get; }
    }

    public class ErrorAttachmentLog
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public byte[] Data { get; set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return new ErrorAttachmentLog { FileName = fileName, ContentType = "text/plain", Data = Encoding.UTF8.GetBytes(text) };
        }
    }
}
