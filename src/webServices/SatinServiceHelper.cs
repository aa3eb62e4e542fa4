/*
 * Static helpers for a service process. They log to text files and escalate negative error levels
 * to the remote log service. They read and write settings in an XML config file that has a stash
 * copy as a fallback, and they issue sequential IDs. They also check companion processes, read the
 * site identity file and probe installed .NET Framework versions. The static filepath prefixes
 * every config, log and interface path, so it must be set before most calls. WriteLog and the
 * config methods call each other: a negative-level log reads and writes the LastError setting, and
 * setConfigValue logs its own failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.Win32;
using System.Data;
using System.Runtime.InteropServices;
using System.Net;

namespace webServices
{
    public class SatinServiceHelper
    {
        /// <summary>
        /// Concatenated directly in front of file names, so it must end with a directory separator;
        /// for example "C:\app\" + "cm-config.xml".
        /// </summary>
        public static string filepath;
        /// <summary>
        /// Set to false by every WriteLog call with a negative level; nothing in this class sets it
        /// back to true.
        /// </summary>
        public static bool programStatus = true;
        public static string cm_config = "cm-config.xml";
        /// <summary>
        /// When loaded, getConfigValue answers from the dictionary at index currentCM before
        /// touching the XML files, so currentCM must be a valid index into this list.
        /// </summary>
        public static List<Dictionary<string, string>> CmIniSections;
        public static int currentCM = 0;
        public static Thread WorkerThread;

        // The return value is the address of an allocated block of unmanaged memory                    
        [DllImport("satin102.DLL", CharSet = CharSet.Ansi)]
        static extern IntPtr encode(IntPtr cleartext);

        // This function is supplied a block of unmanaged memory                    
        [DllImport("satin102.DLL", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern IntPtr decode(IntPtr cleartext);

        /// <summary>
        /// Ensures the named file exists. A missing file is downloaded from the portal host, and
        /// true is returned without any version check. An existing file must carry a file version
        /// resource, or it is deleted and false is returned. Any exception gives false.
        /// </summary>
        private static bool checkFile(string filename)
        {
        try
            {
                if (!File.Exists(filename))
            {
                    string thisHost = "portal.vendor.example";

                    WebClient client = new WebClient();
                    Uri uri = new Uri("http://portal.vendor.example");
                    // GetProxy returns the target address itself when no proxy applies, so a
                    // different host means a proxy is configured and gets default credentials.
                    Uri proxy = client.Proxy.GetProxy(uri);
                    if (proxy.Host != "portal.vendor.example")
                    {
                        client.Proxy = new WebProxy(proxy, true);
                        client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    if (File.Exists(filename)) File.Delete(filename);
                    string tmp = filename;
                    // Every "exe" in the name becomes "txt", so "satin-watch.exe" is requested as
                    // "satin-watch.txt" but saved under the original name.
                    if (filename.EndsWith("exe")) tmp = filename.Replace("exe", "txt");
                    client.DownloadFile("http://" + thisHost + "/services/download.php?download_file=" + tmp, filename);
                    return true;
            }
                // FileVersion is null when the file has no version resource, for example a
                // truncated or non-executable download.
                var version = FileVersionInfo.GetVersionInfo(filename).FileVersion;
                if (version == null)
            {
                File.Delete(filename);
                return false;
            }
        }
            catch (Exception)
            {
                return false;
            }
            return true;
    }

        /// <summary>
        /// Makes sure satin-watch.exe is present, fetching it if needed, and starts it if it is not
        /// running. It then requires the satin-udp and satin-portal processes. Any failure writes
        /// one entry at level -801, which, being negative, also posts to the remote log service and
        /// clears programStatus.
        /// </summary>
        public static void checkPortal()
        {
            var error = false;
            if (!File.Exists("satin-watch.exe"))
            {
                if (!checkFile("satin-watch.exe"))
                    error = true;
            }
            if (!error)
            {
                if (!ProcessRunning("satin-watch"))
                {
                    try
                    {
                        var processInfo = new ProcessStartInfo("satin-watch.exe");
                        Process pr = Process.Start(processInfo);
                        // Blocks the caller for five seconds so that a process that exits right
                        // after start counts as an error.
                        Thread.Sleep(5000);
                        if (pr.HasExited) error = true;
                    }
                    catch (Exception)
                    {
                        error = true;
                    }
                }
            }

            if (!error)
            {
                if (!ProcessRunning("satin-udp")) error = true;
                if (!ProcessRunning("satin-portal")) error = true;
            }

            if (error)
            {
                WriteLog("Portal Error A/V issue", -801, false);
            }
        }

        /// <summary>
        /// Looks in path + "programs\ss.ini" for the non-comment line whose key matches and returns
        /// its value with doubled backslashes collapsed, so "C:\\satin" becomes "C:\satin". A
        /// missing file, no match or any read error falls back to the executable's directory.
        /// </summary>
        public static string getSatinHome(string path = ".\\")
        {
            string file = path + "programs\\ss.ini";
            try
            {
                StreamReader rd = new StreamReader(file);
                while (!rd.EndOfStream)
                {
                    string s = rd.ReadLine();
                    // TrimStart(null) removes leading whitespace, so indented comment lines are
                    // still recognised by their ';'.
                    s = s.TrimStart(null);
                    if (!s.StartsWith(";")) // ini entries
                    {
                        string[] tmp = s.Split('=');
                        if (tmp[0].Trim() == "/[MAGIC_LOGICAL_NAMES]satin")
                        {
                            rd.Close();

                            // A matching line with no '=' makes tmp[1] throw; the catch then leads
                            // to the executable-path fallback.
                            return tmp[1].Trim().Replace("\\\\", "\\");
                        }
                    }
                }
                rd.Close();
            }
            catch (Exception)
            {

            }

            return getExecutablePath();
        }

        /// <summary>
        /// Rewrites the log so it starts at the first line dated within the last 90 days. Earlier
        /// lines are dropped. From that line on, every non-blank line is kept whatever its date,
        /// and blank lines are dropped. If no recent line is found, the original file is left as it
        /// was and the method still returns true.
        /// </summary>
        public static bool CleanLog(string Filename)
        {

            StreamWriter fsTmp = null;
            StreamReader fsRead = null;
            // The comparison below is strictly greater, so a line dated exactly 90 days ago does
            // not start the kept section.
            DateTime currentLogDate = DateTime.Today.AddDays(-90);
            // A leftover temp file from an earlier run must be removed first; if it cannot be
            // deleted, the method gives up with false.
            if (File.Exists(filepath + "log.tmp"))
            {
                try
                {
                    File.Delete(filepath + "log.tmp");
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                var info = new FileInfo(Filename);
                fsTmp = new StreamWriter(File.Open(filepath + "log.tmp", FileMode.Create));
                fsRead = new StreamReader(File.Open(Filename, FileMode.Open));
                int i = 0;
                int j = 0;
                bool logfound = false;
                while (!fsRead.EndOfStream)
                {
                    i++;
                    String message = fsRead.ReadLine();
                    if (logfound)
                    {
                        if (message.Trim().Length > 0)
                            fsTmp.WriteLine(message);
                        else
                            j++;
                    }
                    else if (message.Length > 11)
                    {
                        // The first 11 characters cover a "yyyy-MM-dd " prefix, matching the
                        // timestamp WriteLog puts at the start of each line. Lines of 11
                        // characters or fewer are skipped until the first recent line.
                        string datestr = message.Substring(0, 11);
                        DateTime tmpDate;
                        if (DateTime.TryParse(datestr, out tmpDate))
                            if (tmpDate > currentLogDate)
                            {
                                logfound = true;
                                fsTmp.WriteLine(message);

                            }
                            else j++;
                    }
                }
                fsRead.Close();
                fsTmp.Close();
                if (logfound)
                {
                    // Delete followed by Move: if the move fails, the catch returns false and the
                    // cleaned copy stays in log.tmp.
                    File.Delete(Filename);
                    File.Move(filepath + "log.tmp", Filename);

                }
            }
            catch (Exception)
            {
                if (fsRead != null) fsRead.Close();
                if (fsTmp != null) fsTmp.Close();
                return false;
            }

            return true;

        }

        /// <summary>
        /// Finds the node at an XPath (namespace-aware when nsmgr is given) and writes
        /// "parameter=value" to the stream. It returns false and writes nothing when the node is
        /// missing. With Encoded, the text is Base64-decoded and TripleDES-decrypted in ECB mode,
        /// using the 16-byte MD5 hash of a fixed passphrase as the key.
        /// </summary>
        public static bool XMLgetValue(XmlNode x, string path, TextWriter stream, string parameter, XmlNamespaceManager nsmgr = null, bool Encoded = false)
        {
            XmlNode node = null;
            if (nsmgr != null)
                node = x.SelectSingleNode(path, nsmgr);
            else
                node = x.SelectSingleNode(path);
            if (node == null) return false;
            string value = node.InnerText;
            if (Encoded)
            {
                byte[] inputArray = Convert.FromBase64String(value);
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                byte[] keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));
                hashmd5.Clear();
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tdes.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tdes.Clear();

                value = Encoding.UTF8.GetString(resultArray);
            }

            // Only these two paths are cut to 10 characters, so a date-time value keeps just its
            // yyyy-MM-dd part; shorter values pass unchanged.
            if (path == "//cc_exp_date" && value.Length >= 10)
                value = value.Substring(0, 10);
            if (path == "//a:ExpiryDate" && value.Length >= 10)
                value = value.Substring(0, 10);
            stream.WriteLine(parameter + "=" + value);
            return true;
        }

        public static string getVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        /// <summary>
        /// Uploads the file into a folder named after the site number from the site file, or
        /// "000000000" when that file cannot be read. Exceptions are logged at level 0.
        /// </summary>
        public static void UploadFile(string filename)
        {
            try
            {
                var site = new Hashtable();
                var post = new Library.satinPost();
                if (!getSiteData(site))
                {
                    site.Add("site #", "000000000");
                }

                post.postfile(filename, (string)site["site #"]);
               
            }
            catch (Exception e)
            {
                WriteLog("Error uploading file " + filename + " " + e.Message);
            }
        }
        /// <summary>
        /// Level 0 is not negative, so this overload never posts remotely or touches LastError.
        /// </summary>
        public static void WriteLog(string message)
        {
            WriteLog(message, 0, false);
        }
        /// <summary>
        /// Appends a line to process-last.txt, to the main log unless debug is set, and to the
        /// console. A negative ErrorLevel also posts the full message to the remote service. When
        /// LastError is more than an hour old, it also uploads cm.ini, the availability file for
        /// cm-put and the main log. It then appends the line to process-error.txt and clears
        /// programStatus.
        /// </summary>
        public static void WriteLog(string message, int ErrorLevel, bool debug = false)
        {
            StreamWriter file2 = null;
            StreamWriter file3 = null;
            try
            {
                string DateString;
                string Lastrun;
                String TransactionText;

                DateTime rightnow = System.DateTime.Now;

                DateString = rightnow.ToString("yyyy-MM-dd HH:mm:ss");

                TransactionText = message;
                // Only the local line is cut to 240 characters; the remote post below sends the
                // untruncated message.
                if (TransactionText.Length > 240) TransactionText = TransactionText.Substring(0, 240);
                // Produces lines such as "<timestamp> cm-put! [-6] failed after 10 reties ...".
                Lastrun = DateString + " " + webService.process + "! [" + ErrorLevel + "] " + TransactionText;

                // FileShare.ReadWrite lets other processes keep the same logs open and append at
                // the same time.
                file3 = new StreamWriter(File.Open(filepath + "log\\" + webService.process + "-last.txt", FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                file2 = new StreamWriter(File.Open(filepath + "log\\" + webService.logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));

                if (!debug)
                    file2.WriteLine(Lastrun);
                file3.WriteLine(Lastrun);
                Console.WriteLine(Lastrun);
                file2.Close();
                file3.Close();
                if (ErrorLevel < 0)
                {
                    var post = new Library.satinPost();
                    string LastErrorDate = getConfigValue("LastError");
                    DateTime LogDate = DateTime.Now;
                    // An unparsable LastError, including the "***" returned for a missing setting,
                    // is treated as two days ago, so the hourly upload happens.
                    if (!DateTime.TryParse(LastErrorDate, out LogDate))
                    {
                        rightnow = System.DateTime.Now;
                        LogDate = rightnow.AddDays(-2);
                    }
                    try
                    {
                        var site = new Hashtable();
                        if (!getSiteData(site))
                        {
                            site.Add("site name", "unknown");
                        }

                        post.add("action", "log");
                        // If the site file loads but has no "site name" key, the cast yields null
                        // and Replace throws. The empty catch then skips the whole remote step.
                        post.add("sitename", ((string)site["site name"]).Replace("'", " "));
                        post.add("message", message.Replace("'", "\""));
                        post.add("errorlevel", ErrorLevel.ToString());
                        post.add("source", webService.Source);
                        post.add("process", webService.process);
                        post.add("version", getVersion());

                        // WriteLog itself is passed as the failure callback. Service-reported
                        // failures are therefore logged at level 0 and do not post again.
                        post.post(new Library.satinPost.WriteLogDelegate(WriteLog));
                        rightnow = System.DateTime.Now;
                        rightnow = rightnow.AddHours(-1);
                        // True when LastError lies more than one hour in the past, which limits
                        // the file uploads to about one per hour.
                        if (rightnow.CompareTo(LogDate) > 0)
                        {
                            post.postfile(filepath + "cm.ini", (string)site["site name"]);
                            if (webService.process == "cm-put") post.postfile(webService.availabilityfile, (string)site["site name"]);
                            setConfigValue("LastError", DateString);
                            post.postfile(filepath + "log\\" + webService.logFileName, (string)site["site name"]);

                        }
                    }
                    catch
                    {

                    }
                    programStatus = false;

                    file3 = new StreamWriter(File.Open(filepath + "log\\" + webService.process + "-error.txt", FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    if (!debug) file3.WriteLine(Lastrun);
                    file3.Close();


                    rightnow = System.DateTime.Now;
                    rightnow = rightnow.AddHours(-1);
                    if (rightnow.CompareTo(LogDate) > 0)
                    {

                        // This runs even when the upload block above threw before its own update,
                        // so LastError still advances.
                        setConfigValue("LastError", DateString);

                    }


                }

            }
            catch (Exception ex)
            {
                // Any failure, including being unable to open a log file, is reported only on the
                // console.
                Console.WriteLine("Error writing to logfile " + ex.Message);
            }

        }

        /// <summary>
        /// Reads pmsid, treats "***" (missing) as 0, optionally adds one, and stores and returns it
        /// as six zero-padded digits. For example, "000041" with increment gives "000042". A
        /// non-numeric stored value throws FormatException, and values past 999999 grow to seven
        /// digits.
        /// </summary>
        public static string GetID(bool increment)
        {
            string id = getConfigValue("pmsid");
            if (id == "***")
            {
                id = "000000";
            }
            int nextId = Convert.ToInt32(id);
            if (increment) nextId++;
            string NewID = nextId.ToString("000000");
            setConfigValue("pmsid", NewID);
            return NewID;
        }

        public static string GetNextID()
        {
            return GetID(true);
        }

        /// <summary>
        /// Copies the file to tmp\crc.tmp without the lines keyed by the four per-file header
        /// fields, so files differing only in those fields hash the same. It returns the lowercase
        /// MD5 of the copy. The path is relative to the current directory.
        /// </summary>
        public static string checkMD5(string filename)
        {
            StreamReader sr = new StreamReader(filename);
            if (File.Exists("tmp\\crc.tmp")) File.Delete("tmp\\crc.tmp");
            StreamWriter sw = new StreamWriter("tmp\\crc.tmp");
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                string[] values = line.Split('=');
                if (values[0] != "file create date" && values[0] != "file create time" && values[0] != "tx file name" && values[0] != "pms reference")
                {
                    sw.WriteLine(line);
                }

            }
            sw.Close();
            sr.Close();
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead("tmp\\crc.tmp"))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "\u200C\u200B").ToLower();
                }
            }



        }

        /// <summary>
        /// Returns the assembly's directory without a trailing separator, so callers must add one
        /// before appending a file name.
        /// </summary>
        public static string getExecutablePath()
        {
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            int idx = exe.LastIndexOf(Path.DirectorySeparatorChar);
            return exe.Substring(0, idx);
        }
        /// <summary>
        /// Both values come through getConfigValue, so either one is "***" when the setting is
        /// missing.
        /// </summary>
        public static string[] getCredentials()
        {
            var value = new string[2];
            value[0] = getConfigValue("getid");
            value[1] = getConfigValue("getpw");
            return value;
        }

        /// <summary>
        /// Looks first in the loaded section at currentCM. For getpw and pw, values starting with
        /// '[' go through the native decode first. Otherwise it reads cm-config.xml and, if the
        /// field is not there, the stash copy. It returns "***" when the field is absent from both
        /// or any read fails.
        /// </summary>
        public static string getConfigValue(string Field)
        {

            if (CmIniSections != null)
            {
                if (CmIniSections[currentCM].ContainsKey(Field))
                {
                    if (Field == "getpw" || Field == "pw")
                    {
                        if (!CmIniSections[currentCM][Field].StartsWith("["))
                        {
                            return CmIniSections[currentCM][Field];
                        }
                        else
                        {
                            string tmp = CmIniSections[currentCM][Field];
                            // decode returns a pointer to an unmanaged ANSI string, which is
                            // copied into a managed string here.
                            var ptr = decode(Marshal.StringToHGlobalAnsi(tmp));
                            string sDecrypt = Marshal.PtrToStringAnsi(ptr);
                            return sDecrypt;
                        }
                    }
                    return CmIniSections[currentCM][Field];

                }
            }
            DataSet dsCurrent = new DataSet();
            DataSet dsStash = new DataSet();
            string value;
            try
            {

                // Both files are read before any lookup, so a missing or unreadable stash copy
                // sends even a field present in the main file to the catch and returns "***".
                dsCurrent.ReadXml(filepath + cm_config);
                DataTable dtCurrent = dsCurrent.Tables["Settings"];

                dsStash.ReadXml(filepath + Path.Combine("stash", cm_config));
                DataTable dtStash = dsStash.Tables["Settings"];
                DataView dvCurrent = new DataView(dtCurrent);
                DataView dvStash = new DataView(dtStash);

                // DataView.Find needs the view sorted on the column being searched.
                dvCurrent.Sort = "FieldName";
                dvStash.Sort = "FieldName";

                string[] values = new string[1];
                values[0] = Field;
                int irow = dvCurrent.Find(values);

                if (irow != -1)
                    value = dvCurrent[irow]["FieldValue"].ToString();
                else
                {
                    irow = dvStash.Find(values);
                    if (irow != -1)
                        value = dvStash[irow]["FieldValue"].ToString();
                    else
                        value = "***";
                }
            }
            catch (Exception e)
            {
                WriteLog("getConfigValue error: " + e.Message);
                value = "***";
            }
            return value;
        }

        /// <summary>
        /// Writes the same value to the main config and to its stash copy, in that order.
        /// </summary>
        public static void setConfigValue(string Field, string Value)
        {
            setConfigValue(Field, Value, cm_config);
            setConfigValue(Field, Value, Path.Combine("stash", cm_config));
        }

        /// <summary>
        /// Loads the config, or creates one with an empty settings table if loading fails. It then
        /// updates the row for Field or adds a new one. Failed writes are retried every five
        /// seconds; after the eleventh failure it logs at -6 and stops. Any other error deletes the
        /// file as corrupt.
        /// </summary>
        public static void setConfigValue(string Field, string Value, string Config)
        {
            DataSet ds = new DataSet();
            try
            {
                ds.ReadXml(filepath + Config);
            }
            catch
            {
                WriteLog("Creating cm-configuration file");
                DataTable dt = new DataTable("settings");
                DataColumn column = new DataColumn("fieldname",
                   System.Type.GetType("System.String"));
                dt.Columns.Add(column);

                column = new DataColumn("fieldvalue",
                 System.Type.GetType("System.String"));
                dt.Columns.Add(column);
                ds.Tables.Add(dt);
                ds.WriteXml(filepath + Config);
            }
            string valueout = Value;
            if (Field == "getpw")
            {
                TripleDESStringEncryptor st = new TripleDESStringEncryptor();
                // getpw is stored encrypted by TripleDESStringEncryptor, not by the native encode
                // used for values read through CmIniSections.
                valueout = st.EncryptString(Value);

            }
            else if (Field == "pmsid")
            {
                // pmsid is normalised, so "42" is stored as "000042". This runs outside the try
                // block, so a non-numeric value throws to the caller.
                valueout = Convert.ToInt32(Value).ToString("000000");
            }
            try
            {
                DataTable dt = ds.Tables["settings"];
                DataView dv = new DataView(dt);
#pragma warning disable S134 // Control flow statements "switch", "for", "foreach", "while", "do" and "try" should not be nested too deeply
                dv.Sort = "fieldName";
#pragma warning restore S134 // Control flow statements "switch", "for", "foreach", "while", "do" and "try" should not be nested too deeply
                string[] fields = new string[1];
                fields[0] = Field;
                int irow = dv.Find(fields);
                if (irow != -1)
                {
                    DataRowView row = dv[irow];
                    row.BeginEdit();
                    row["fieldvalue"] = valueout;
                    row.EndEdit();
                    dt.AcceptChanges();
                }
                else
                {
                    DataRow row = dt.NewRow();
                    row.BeginEdit();
                    row["fieldname"] = Field;
                    row["fieldvalue"] = valueout;
                    row.EndEdit();
                    dt.Rows.Add(row);
                    dt.AcceptChanges();
                }
                bool saved = false;
                int Tries = 0;
                while (!saved)
                {
                    try
                    {
                        ds.WriteXml(filepath + Config);
                        saved = true;
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(5000);
                        WriteLog("Error writing to xml file " + e.Message);
                        Tries++;
                        if (Tries > 10)
                        {
                            // A -6 entry takes WriteLog's negative-level path, which may itself
                            // call setConfigValue for LastError.
                            WriteLog("failed after 10 reties " + e.Message, -6);
                            saved = true;
                        }
                    }
                }

                ds.Dispose();
            }
            catch (Exception)
            {
                WriteLog("Corrupt config file deleting " + filepath + Config);
                File.Delete(filepath + Config);
            }
        }
        /// <summary>
        /// Writes one fixed-width record under a tmp- name and renames it only after the writer is
        /// closed, so a file under the in- name is already complete. Every call uses up one pmsid
        /// value.
        /// </summary>
        public static void writeInfile(string Status, string Message)
        {
            string NextId = GetID(true);

            TextWriter tw = new StreamWriter(filepath + @"interface\tmp-in-cm-put-" + NextId + ".txt");

            // The line starts with the ID widened to nine digits, then the date and time, then the
            // fixed program tag.
            string line = Convert.ToInt32(NextId).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ";

            // The status is padded or cut to exactly 10 characters, so "OK" becomes "OK" plus
            // eight spaces.
            line += Status.PadRight(10, ' ').Substring(0, 10);
            // The custom format's literal spaces follow the three digits, so a 5-character message
            // gives "005" plus seven spaces.
            line += Message.Length.ToString("000       ");

            string host = " ";
            for (var i = 0; i < 39; i++) host += " ";
            host.PadRight(40, ' ');
            line += host;
            // Adds 40 spaces of host field, then the message padded to at least 200 characters;
            // longer messages are not cut.
            line += Message.PadRight(200, ' ');

            tw.WriteLine(line);

            tw.Close();
            File.Move(filepath + @"interface\tmp-in-cm-put-" + NextId + ".txt", filepath + @"interface\in-cm-put-" + NextId + ".txt");
        }

        /// <summary>
        /// Takes the process name without ".exe"; true if at least one process has that name.
        /// </summary>
        public static bool ProcessRunning(string name)
        {
            Process[] pname = Process.GetProcessesByName(name);
            if (pname.Length == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// The count includes the current process, so 1 means no other copy is running. An error
        /// also returns 1.
        /// </summary>
        public static int PriorProcess()
        {
            try
            {
                // Returns the current process.
                Process curr = Process.GetCurrentProcess();
                WriteLog("process name " + curr.ProcessName);
                Process[] procs = Process.GetProcessesByName(curr.ProcessName);

                return procs.Length;
            }
            catch (Exception e)
            {
                WriteLog("error getting processs " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Kills every process with this process's name that has run longer than v seconds and
        /// returns how many were killed. The current process is in that list too. An exception,
        /// such as denied access to one process, ends the loop and returns 0.
        /// </summary>
        internal static int cleanOldProcesses(int v)
        {
            try
            {
                int counter = 0;
                // Returns the current process.
                Process curr = Process.GetCurrentProcess();
                WriteLog("process name " + curr.ProcessName);
                Process[] procs = Process.GetProcessesByName(curr.ProcessName);

               
                foreach(Process pr in procs)
                {
                    TimeSpan span = DateTime.Now.Subtract(pr.StartTime);
                    if (span.TotalSeconds > v)
                    {
                        pr.Kill();
                        counter++;
                    }
                }
                return counter;
            }
            catch (Exception e)
            {
                WriteLog("error getting processs " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reads "key=value" lines from External\satin-site-id.txt under filepath, or from the
        /// current directory when that file is absent, and adds terminal and dotnetversion. A value
        /// keeps only the part after the first '=', so "a=b=c" stores "b". A duplicate key makes
        /// Add throw, which returns false.
        /// </summary>
        public static bool getSiteData(Hashtable sitedata)
        {
            StreamReader sr = null;

            string filename = filepath + "External\\satin-site-id.txt";
            if (!File.Exists(filepath + "External\\satin-site-id.txt")) filename = ".\\satin-site-id.txt";
            try
            {
                sr = new StreamReader(File.Open(filename, FileMode.Open));
                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();
                    string[] values = line.Split('=');
                    if (values.Length > 1)

                        sitedata.Add(values[0].Trim(), values[1].Trim());
                }
                sr.Close();
                sitedata.Add("terminal", Environment.MachineName);
                sitedata.Add("dotnetversion", getDotNetVersion());
            }
            catch
            {
                return false;
            }


            if (sitedata.Count == 0) return false;
            else return true;
        }

        /// <summary>
        /// Scans each NDP registry subkey and its Client and Full children, collecting distinct
        /// major.minor versions. It then reverses the collected order, so index 0 is the last one
        /// found.
        /// </summary>
        public static List<Version> InstalledDotNetVersions()
        {
            List<Version> versions = new List<Version>();

            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

            using (var ndpKey = Registry.LocalMachine.OpenSubKey(subkey))
            {

                if (ndpKey != null)
                {
                    string[] subkeyNames = ndpKey.GetSubKeyNames();

                    foreach (string subKeyName in subkeyNames)
                    {
                        GetDotNetVersion(ndpKey.OpenSubKey(subKeyName), subKeyName, versions);

                        GetDotNetVersion(ndpKey.OpenSubKey(subKeyName).OpenSubKey("Client"), subKeyName, versions);
                        GetDotNetVersion(ndpKey.OpenSubKey(subKeyName).OpenSubKey("Full"), subKeyName, versions);
                    }
                }
            }

            versions.Reverse();

            return versions;
        }

        /// <summary>
        /// Counts a key only when Install is "1". It takes the first three characters of Version
        /// ("4.7.03062" gives "4.7"), or, when Version is empty, of the key name without a leading
        /// 'v' ("v3.5" gives "3.5").
        /// </summary>
        static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, List<Version> versions)
        {
            if (parentKey == null)
                return;

            string installString = Convert.ToString(parentKey.GetValue("Install"));
            if (installString == "1")
            {


                string versionString = Convert.ToString(parentKey.GetValue("Version"));
                if (string.IsNullOrEmpty(versionString))
                {
                    if (subVersionName.StartsWith("v"))
                        versionString = subVersionName.Substring(1, 3);
                    else
                        versionString = subVersionName.Substring(0, 3);
                }
                else
                {
                    versionString = versionString.Substring(0, 3);
                }
                Version fv = new Version(versionString);
                if (!versions.Contains(fv))
                    versions.Add(fv);
            }
        }

        /// <summary>
        /// When 4.0 is listed, maps the v4\Full Release number to a label through descending
        /// thresholds; for example, a Release of 394802 up to 460797 gives "4.6.2". A missing value
        /// reads as the default 0, and values below every threshold fall through to versions[0]. An
        /// empty list makes that index throw outside the try.
        /// </summary>
        public static string getDotNetVersion()
        //https://stackoverflow.com/questions/3487265/how-to-programmatically-determine-which-net-frameworks-are-installed
        {
            var versions = InstalledDotNetVersions();
            if (versions.Contains(new Version("4.0")))
            {
                try
                {
                    var test = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", 0);
                    if (test == null)
                    {
                        // GetValue returns null only when the v4\Full key itself does not exist.
                        return "4.4";
                    }
                    int value = (int)test;

                    if (value >= 461308) return "4.7.1 or later";
                    else if (value >= 460798) return "4.7";
                    else if (value >= 394802) return "4.6.2";
                    else if (value >= 394254)
                    {
                        return "4.6.1";
                    }
                    else if (value >= 393295)
                    {
                        return "4.6";
                    }
                    else if (value >= 379893)
                    {
                        return "4.5.2";
                    }
                    else if (value >= 378675)
                    {
                        return "4.5.1";
                    }
                    else if (value >= 378389)
                    {
                        return "4.5";
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message);
                    return ex.Message;
                }

            }
            WriteLog(versions[0].ToString());
            return versions[0].ToString();
        }
        /// <summary>
        /// Starts the program with the executable's directory as its working directory and returns
        /// without waiting. It returns false only when Start throws.
        /// </summary>
        public static bool startProcess(string program, string arguments)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = program;
            processInfo.Arguments = arguments;
            processInfo.WorkingDirectory = getExecutablePath();
            try
            {
                Process.Start(processInfo);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
