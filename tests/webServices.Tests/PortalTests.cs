using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;
using Library;

namespace webServices.Tests
{
    public class PortalTests : Portal
    {
        [Fact]
        public void AnErrorIsReportedWithItsFilesAtMostOnceAnHour()
        {
            File.WriteAllText(home + "cm.ini", "[cm]");
            File.WriteAllText(webService.availabilityfile, "rooms");
            // LastError is two hours old, so the first report also uploads the files. The second
            // report comes within the hour and posts only the log line.
            SatinServiceHelper.setConfigValue("LastError", DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"));

            SatinServiceHelper.WriteLog("boom", -5);

            Assert.Contains("action=log&sitename=Test+Hotel&message=boom&errorlevel=-5&source=test&process=cm-put", File.ReadAllText(data + "log.txt"));
            Assert.Contains("cm-put! [-5] boom", Read("log\\cm-put-error.txt"));
            Assert.Equal("[cm]", File.ReadAllText(data + "Test Hotel/cm.ini"));
            Assert.Equal("rooms", File.ReadAllText(data + "Test Hotel/availability.txt"));
            Assert.Contains("cm-put! [-5] boom", File.ReadAllText(data + "Test Hotel/log\\cm-put.txt"));
            Assert.True(DateTime.Parse(SatinServiceHelper.getConfigValue("LastError")) > DateTime.Now.AddMinutes(-1));

            // Deleting the site folder shows that the second report uploads no files, because the
            // folder does not come back.
            Directory.Delete(data + "Test Hotel", true);
            SatinServiceHelper.WriteLog("again", -5);

            Assert.Contains("message=again", File.ReadAllText(data + "log.txt"));
            Assert.False(Directory.Exists(data + "Test Hotel"));
        }

        [Fact]
        public void SiteDataHoldsTheSiteFileTheTerminalAndTheDotNetVersion()
        {
            var site = new Hashtable();

            Assert.True(SatinServiceHelper.getSiteData(site));

            Assert.Equal("Test Hotel", site["site name"]);
            Assert.Equal("000012345", site["site #"]);
            Assert.Equal(Environment.MachineName, site["terminal"]);
            Assert.Equal("4.8", site["dotnetversion"]);
            Assert.Equal(new[] { new Version("4.8") }, SatinServiceHelper.InstalledDotNetVersions());

            File.Delete(home + "External\\satin-site-id.txt");
            // getSiteData returns false when the site file is missing.
            Assert.False(SatinServiceHelper.getSiteData(new Hashtable()));
        }

        [Fact]
        public void PostSendsTheRecordAndReportsAFailedAnswer()
        {
            var messages = new List<string>();
            var post = new satinPost();
            post.add("action", "booking");
            post.add("room", "101");
            var bad = new satinPost();
            bad.add("room", "102");

            // The portal appends each record to a file named after its action value, one line per
            // post. The record that has no action gets answer 1.
            Assert.Equal(0, post.post(messages.Add));
            Assert.Equal(1, bad.post(messages.Add));
            Assert.Equal(0, post.post(messages.Add));

            Assert.Equal("action=booking&room=101\naction=booking&room=101\n", File.ReadAllText(data + "booking.txt"));
            // Only the failed post passes a message to the callback.
            Assert.Equal(new[] { "Failed:no action" }, messages);
        }

        [Fact]
        public void UploadFileSendsTheFileToTheSitesFolder()
        {
            File.WriteAllText(home + "upload.txt", "payload");

            SatinServiceHelper.UploadFile(home + "upload.txt");

            // Uploads go to a folder named by the site number, whereas error reports use the site
            // name.
            Assert.Equal("payload", File.ReadAllText(data + "000012345/upload.txt"));
        }

        [Fact]
        public void CheckPortalFetchesAndStartsTheWatchWhichStartsUdpAndPortal()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "satin-watch.exe"), downloads + "satin-watch.txt");
            try
            {
                SatinServiceHelper.checkPortal();

                Assert.True(File.Exists(home + "satin-watch.exe"));
                // The watch copies /bin/sleep as satin-udp into its own folder, so this file shows
                // that the watch ran from the home.
                Assert.True(File.Exists(home + "satin-udp"));
                Assert.True(SatinServiceHelper.ProcessRunning("satin-udp"));
                Assert.True(SatinServiceHelper.ProcessRunning("satin-portal"));
                Assert.False(File.Exists(home + "log\\cm-put-error.txt"));
            }
            finally
            {
                foreach (string name in new[] { "satin-udp", "satin-portal" })
                    foreach (Process process in Process.GetProcessesByName(name)) process.Kill();
            }
        }

        [Fact]
        public void CheckPortalReportsAWatchThatCannotBeHad()
        {
            // With nothing in downloads the fetch fails, and error -801 goes to both the error log
            // and the portal.
            SatinServiceHelper.checkPortal();

            Assert.False(File.Exists(home + "satin-watch.exe"));
            Assert.Contains("cm-put! [-801] Portal Error A/V issue", Read("log\\cm-put-error.txt"));
            Assert.Contains("errorlevel=-801", File.ReadAllText(data + "log.txt"));
        }
    }
}
