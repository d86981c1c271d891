using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace OpTracker2.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Points the app's private and public folders at a new temporary home before any app code
        /// runs, so tests never see a developer's data or each other's runs.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "OpTracker2.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }
    }
}
