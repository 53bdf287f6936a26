/*
 * Checks the static Logger directly in the test AppDomain, and through a Site inside the monitor's
 * own domain. The first test takes one Logger through its states in order. Nothing is kept before
 * a path is set, and setting the path opens the file with "Log Opened". Entries above the level
 * are dropped. Setting the path again with truncation settings reopens the file. The second test
 * relies on the application's start opening the log, and on a Web.config edit ending the
 * application.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Dratavo.HealthMonitor.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Matches the "[yyyy-MM-dd HH:mm:ss " prefix of each entry; the level and an optional host
        /// follow before "]".
        /// </summary>
        private const string Stamp = @"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ";

        [Fact]
        public void WritesEntriesAtOrBelowTheLevelOnceAPathIsSet()
        {
            string folder = Path.Combine(Path.GetTempPath(), "hm-log-" + Guid.NewGuid().ToString("N"));
            // Before SetLogPath no file exists, so GetContents answers null.
            Logger.Log("too early", ELogLevel.Info);
            Assert.Null(Logger.GetContents());

            Logger.SetLogFilename = "test.log";
            Logger.SetLogPath = folder;
            // The path is set before the level, so "Log Opened" is written at Info and kept. From
            // here, Warning keeps Error and Warning entries and drops Info.
            Logger.SetLogLevel = ELogLevel.Warning;
            Logger.Log("kept {0}", ELogLevel.Error, 1);
            Logger.Log("dropped", ELogLevel.Info);
            // Expected as a Warning entry with the host inside the brackets and the reason built
            // from "not {0}" and "allowed".
            Logger.IgnoredAction(7, "shop.example", "delete", "not {0}", "allowed");
            Logger.SetLogLevel = ELogLevel.Debug;
            // DumpHex writes 16 bytes per line, each as two hex digits and a space. So 20 bytes
            // give one full line with a trailing space and a line of 4 without one.
            Logger.DumpHex(Enumerable.Range(0, 20).Select(i => (byte)i).ToArray(), 0, 20);

            string[] lines = Logger.GetContents().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Matches(Stamp + @"Info\] Log Opened$", lines[0]);
            Assert.Matches(Stamp + @"Error\] kept 1$", lines[1]);
            Assert.Matches(Stamp + @"Warning shop.example\] Ignored delete: User 7, Reason: not allowed$", lines[2]);
            Assert.Equal("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F ", lines[3]);
            Assert.Equal("10 11 12 13", lines[4]);
            // Six lines: the five above, plus the empty string after the final newline.
            Assert.Equal(6, lines.Length);

            // With truncation at 0 MB, setting the path again is expected to start the file over,
            // holding only a new "Log Opened".
            Logger.SetAutoTruncateMegabytes = 0;
            Logger.SetLogPath = folder;
            Assert.Matches(Stamp + @"Info\] Log Opened\s*$", File.ReadAllText(Path.Combine(folder, "test.log")));

            // A full file under a fixed name is reopened once, not again and again.
            Logger.SetAutoTruncateMegabytes = 2;
            Logger.SetAutoGrowthMegabytes = 1;
            // A 1 MB file of x's, with truncation at 2 MB and growth at 1 MB. Exactly one "Log
            // Opened" afterwards shows a single reopen.
            File.WriteAllText(Path.Combine(folder, "test.log"), new string('x', 1048576));
            Logger.SetLogPath = folder;
            Assert.Single(Regex.Matches(File.ReadAllText(Path.Combine(folder, "test.log")), "Log Opened"));
        }

        [Fact]
        public void ApplicationStartAndEndAreLoggedAndAFailedMailOnlyLogged()
        {
            // Not disposed: the Web.config change unloads it.
            var site = new Site("FailureAlertThreshold=1");
            int status;
            // FailureAlertThreshold=1 makes the first failed check alert. No SMTP receiver listens
            // in this test, so the send fails and is only logged, while the page still answers
            // 502.
            Assert.StartsWith("Failed: ", site.Get(out status));
            Assert.Equal(502, status);
            string log = site.WaitForLog("Unable to send email");
            Assert.Matches(Stamp + @"Info\] Log Opened\r?\n.*Application Started", log);

            // Touching Web.config makes ASP.NET end the application, which is expected to log
            // "Application Ended" and the shutdown reason.
            File.AppendAllText(Path.Combine(site.Folder, "app", "Web.config"), " ");
            Assert.Contains("Application Ended", site.WaitForLog("Application Shutdown Reason: "));
        }
    }
}
