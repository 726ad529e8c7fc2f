/*
 * Runs AutoUpdate's check against a local HTTP listener and reads the outcome from what was
 * logged. The listener serves a version file whose first line is the newest version and whose
 * second line is the download address. A failed check sets AutoUpdateRecentlyFailed and leaves
 * LastCheckedForUpdate at the last good check, and the next good check clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SyncApp;
using Tests.Helpers;
using SyncApp.Logging;
using Xunit;

namespace Tests.SyncApp
{
    [Collection("Settings")]
    public class AutoUpdateTests
    {
        /// <summary>
        /// Collects every logged message and ignores the level and the data; the lock covers calls
        /// that come from another thread.
        /// </summary>
        private class RecordingLog : ILog
        {
            public List<string> Lines = new List<string>();
            public void Log(LogLevel logLevel, string message) { lock (Lines) Lines.Add(message); }
            public void Log(LogLevel logLevel, string message, byte[] data) { Log(logLevel, message); }
        }

        /// <summary>
        /// Points UpdateAddress at a loopback address answering with content (nothing listens when
        /// content is null), runs a check as the user would and returns what was logged.
        /// </summary>
        private static string Check(string content)
        {
            string address = string.Format("http://127.0.0.1:{0}/version.txt", Ports.Free());
            var settings = global::SyncApp.Properties.Settings.Default;
            // The raw stored object is kept and put back in finally, so later tests in the
            // Settings collection see the stored address unchanged.
            object before = settings["UpdateAddress"];
            var log = new RecordingLog();
            HttpListener listener = null;
            try
            {
                if (content != null)
                {
                    listener = new HttpListener();
                    listener.Prefixes.Add(address.Replace("version.txt", ""));
                    listener.Start();
                    // Only the first request gets the content.
                    listener.GetContextAsync().ContinueWith(t =>
                    {
                        byte[] body = Encoding.ASCII.GetBytes(content);
                        t.Result.Response.OutputStream.Write(body, 0, body.Length);
                        t.Result.Response.Close();
                    });
                }
                settings["UpdateAddress"] = address;
                AutoUpdate.SetLog(log);
                // The log is read as soon as this returns, so the check must have finished and
                // logged by then.
                AutoUpdate.Check(true);
            }
            finally
            {
                settings["UpdateAddress"] = before;
                if (listener != null)
                    listener.Close();
            }
            return string.Join("\n", log.Lines);
        }

        [Theory]
        [InlineData("9.9.9", true)]
        [InlineData("1.0", false)]
        [InlineData("0.9.12", false)]
        public void NewerVersionIsReportedWithWhereToGetIt(string newest, bool isNewer)
        {
            // Against 1.0.0, 9.9.9 is newer and 1.0 counts as up to date. 0.9.12 is older even
            // though its last part is larger.
            Assert.Equal("1.0.0", AutoUpdate.CurrentVersion);
            string log = Check(newest + "\r\nhttp://updates.example/get\r\n");

            Assert.False(AutoUpdate.AutoUpdateRecentlyFailed);
            Assert.True((DateTime.Now - AutoUpdate.LastCheckedForUpdate).TotalMinutes < 1);
            Assert.Equal(isNewer, log.Contains("version " + newest + " is available from http://updates.example/get"));
            Assert.Equal(!isNewer, log.Contains("is up to date"));
        }

        [Fact]
        public void FailedCheckSetsTheFlagAndKeepsTheLastCheckTime()
        {
            // A good check runs first, so lastGood comes from a success.
            Check("0.1\nhttp://updates.example/get");
            DateTime lastGood = AutoUpdate.LastCheckedForUpdate;

            Assert.Contains("Update check failed", Check(null));
            Assert.True(AutoUpdate.AutoUpdateRecentlyFailed);
            Assert.Equal(lastGood, AutoUpdate.LastCheckedForUpdate);

            Check("0.1\nhttp://updates.example/get");
            Assert.False(AutoUpdate.AutoUpdateRecentlyFailed);
        }
    }
}
