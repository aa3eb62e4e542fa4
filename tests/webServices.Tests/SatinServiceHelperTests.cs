/*
 * Tests the helper's local behaviour in a fresh service home: logging and log cleanup, settings
 * kept in two XML configs or taken from cm.ini sections, transaction ids and interface files,
 * checksums, XML value output, the Satin home lookup, and the process helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;
using webServices;

namespace webServices.Tests
{
    public class SatinServiceHelperTests : Home
    {
        [Fact]
        public void WriteLogWritesTheLogAndTheLastFileButDebugOnlyTheLast()
        {
            SatinServiceHelper.WriteLog("hello");
            // A debug message (third argument true) is written only to the -last file, so the main
            // log holds just the hello line.
            SatinServiceHelper.WriteLog("detail", 0, true);

            string log = Read("log\\cm-put.txt");
            // Each log line holds a timestamp, the process name followed by !, the level in
            // brackets, and the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d cm-put! \[0\] hello\r?\n$", log);
            Assert.Contains("cm-put! [0] detail", Read("log\\cm-put-last.txt"));
        }

        [Fact]
        public void CleanLogDropsLinesOlderThan90DaysAndKeepsALogWithNoRecentLine()
        {
            string old = DateTime.Today.AddDays(-100).ToString("yyyy-MM-dd HH:mm:ss") + " cm-put! [0] old";
            string recent = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + " cm-put! [0] recent";
            // In a.txt the 100-day-old line and the blank line are dropped, while the recent line
            // and the undated line stay. b.txt has only old lines and is left whole rather than
            // emptied.
            File.WriteAllLines(home + "a.txt", new[] { old, recent, "", "more" });
            File.WriteAllLines(home + "b.txt", new[] { old, old });

            Assert.True(SatinServiceHelper.CleanLog(home + "a.txt"));
            Assert.True(SatinServiceHelper.CleanLog(home + "b.txt"));

            Assert.Equal(new[] { recent, "more" }, File.ReadAllLines(home + "a.txt"));
            Assert.Equal(new[] { old, old }, File.ReadAllLines(home + "b.txt"));
        }

        [Fact]
        public void SettingsAreKeptInBothConfigsWithGetpwEncrypted()
        {
            SatinServiceHelper.setConfigValue("getid", "hotel");
            SatinServiceHelper.setConfigValue("getpw", "s3cret");
            SatinServiceHelper.setConfigValue("getid", "hotel2");
            // The fourth argument writes only to the stash config, yet getConfigValue still finds
            // the value.
            SatinServiceHelper.setConfigValue("stashonly", "x", Path.Combine("stash", "cm-config.xml"));

            Assert.Equal("hotel2", SatinServiceHelper.getConfigValue("getid"));
            Assert.Equal("x", SatinServiceHelper.getConfigValue("stashonly"));
            // A missing setting comes back as ***.
            Assert.Equal("***", SatinServiceHelper.getConfigValue("missing"));
            string[] credentials = SatinServiceHelper.getCredentials();
            Assert.Equal("hotel2", credentials[0]);
            // getCredentials returns the password still encrypted.
            Assert.NotEqual("s3cret", credentials[1]);
            Assert.DoesNotContain("s3cret", Read("cm-config.xml") + Read("stash/cm-config.xml"));

            foreach (string config in new[] { "cm-config.xml", "stash/cm-config.xml" })
            {
                var doc = new XmlDocument();
                doc.Load(home + config);
                var sw = new StringWriter();
                // With decryption on, each config gives back the plain password.
                Assert.True(SatinServiceHelper.XMLgetValue(doc, "//settings[fieldname='getpw']/fieldvalue", sw, "pw", null, true));
                Assert.Equal("pw=s3cret", sw.ToString().Trim());
            }
        }

        [Fact]
        public void CmIniSettingsComeAsTheyAreButACodedPasswordThroughDecode()
        {
            // When cm.ini sections are set, settings come from them rather than from the configs.
            SatinServiceHelper.CmIniSections = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "getid", "hotel" }, { "getpw", "[tfdsfu" }, { "pw", "plain" } }
            };

            // The coded getpw is decoded, while the plain setting is returned unchanged.
            Assert.Equal(new[] { "hotel", "secret" }, SatinServiceHelper.getCredentials());
            Assert.Equal("plain", SatinServiceHelper.getConfigValue("pw"));
        }

        [Fact]
        public void TransactionIdsStartAtZeroAndCountUp()
        {
            // GetID(false) reads the id without advancing it. GetNextID and GetID(true) advance it
            // first, so the ids run 0, 1, 2 and then stay at 2.
            Assert.Equal("000000", SatinServiceHelper.GetID(false));
            Assert.Equal("000001", SatinServiceHelper.GetNextID());
            Assert.Equal("000002", SatinServiceHelper.GetID(true));
            Assert.Equal("000002", SatinServiceHelper.GetID(false));
        }

        [Fact]
        public void WriteInfileWritesAFixedWidthRecordUnderTheNextId()
        {
            SatinServiceHelper.writeInfile("OK", "hello");

            // No tmp- file is left behind, and the record lands in the in- file named by the next
            // id, 000001.
            Assert.False(File.Exists(home + "interface\\tmp-in-cm-put-000001.txt"));
            string line = Read("interface\\in-cm-put-000001.txt").TrimEnd('\r', '\n');
            Assert.Equal(300, line.Length);
            Assert.StartsWith("000000001 ", line);
            // Columns 30 to 59 hold the process, the status and 005, each padded to ten
            // characters. The text starts at column 100 of the 300.
            Assert.Equal("cm-put    OK        005       ", line.Substring(30, 30));
            Assert.Equal("hello", line.Substring(100).Trim());
        }

        [Fact]
        public void CheckMD5IgnoresDateTimeFileNameAndReferenceLines()
        {
            Directory.CreateDirectory("tmp");
            // Files a and b differ only in their date, time, file name and reference lines, so
            // their checksums match. File c differs in its room line.
            File.WriteAllLines("a.txt", new[] { "file create date=01/01/26", "file create time=10:00", "tx file name=a", "pms reference=1", "room=101" });
            File.WriteAllLines("b.txt", new[] { "file create date=02/02/26", "file create time=11:00", "tx file name=b", "pms reference=2", "room=101" });
            File.WriteAllLines("c.txt", new[] { "file create date=01/01/26", "room=102" });

            string a = SatinServiceHelper.checkMD5("a.txt");
            Assert.Equal(a, SatinServiceHelper.checkMD5("b.txt"));
            Assert.NotEqual(a, SatinServiceHelper.checkMD5("c.txt"));
        }

        [Fact]
        public void XMLgetValueWritesNameValueCutsDatesDecryptsAndReportsAMissingPath()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<r><name>Smith</name><cc_exp_date>2027-05-31T00:00:00</cc_exp_date><card>" +
                new TripleDESStringEncryptor().EncryptString("4111") + "</card></r>");
            var sw = new StringWriter();

            Assert.True(SatinServiceHelper.XMLgetValue(doc, "//name", sw, "guest"));
            // A date-time value is written as its date part only.
            Assert.True(SatinServiceHelper.XMLgetValue(doc, "//cc_exp_date", sw, "exp"));
            // The last argument decrypts a value made by EncryptString.
            Assert.True(SatinServiceHelper.XMLgetValue(doc, "//card", sw, "cc", null, true));
            // A missing path returns false and writes no line.
            Assert.False(SatinServiceHelper.XMLgetValue(doc, "//nothing", sw, "x"));

            Assert.Equal(new[] { "guest=Smith", "exp=2027-05-31", "cc=4111" }, sw.ToString().Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void SatinHomeComesFromSsIniElseTheProgramsFolder()
        {
            string programs = Path.GetDirectoryName(typeof(SatinServiceHelper).Assembly.Location);
            // Without programs\ss.ini, the home is the folder of the helper's assembly.
            Assert.Equal(programs, SatinServiceHelper.getSatinHome(home));

            // The doubled backslashes of the satin name are read as single ones.
            File.WriteAllLines(home + "programs\\ss.ini", new[] { "; comment", "/[MAGIC_LOGICAL_NAMES]satin = c:\\\\satin\\\\" });
            Assert.Equal("c:\\satin\\", SatinServiceHelper.getSatinHome(home));
            Assert.Equal("1.0.0.0", SatinServiceHelper.getVersion());
        }

        [Fact]
        public void ProcessHelpersFindProcessesAndStartOneInTheProgramsFolder()
        {
            Assert.True(SatinServiceHelper.ProcessRunning(System.Diagnostics.Process.GetCurrentProcess().ProcessName));
            Assert.False(SatinServiceHelper.ProcessRunning("no-such-process"));
            Assert.True(SatinServiceHelper.PriorProcess() >= 1);

            // The shell writes its working directory to a file, so the test can check that it
            // equals the executable path.
            Assert.True(SatinServiceHelper.startProcess("sh", "-c \"pwd > " + home + "wd.txt\""));
            Assert.False(SatinServiceHelper.startProcess("no-such-program", ""));
            // Waits up to five seconds for the file, then a little longer so the write can finish.
            for (int i = 0; i < 50 && !File.Exists(home + "wd.txt"); i++) Thread.Sleep(100);
            Thread.Sleep(100);
            Assert.Equal(SatinServiceHelper.getExecutablePath(), Read("wd.txt").Trim());
        }
    }
}
