/*
 * Collects name/value pairs and sends them as a form-encoded POST with basic authorization to a
 * fixed service endpoint, turning the reply into an integer status. A second path uploads a single
 * file to a companion upload endpoint, tagging it with a folder query value. Callers fill the
 * collection through add and then call post. The same collection drives print, which writes a text
 * file of table statements and code fragments with one entry per added key. The two endpoint
 * fields are static, so every instance shares them.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Library
{
    /// <summary>
    /// An instance holds one request's fields, and add only appends to them: adding the same name
    /// twice keeps both values instead of replacing the first.
    /// </summary>
    public class satinPost
    {
        /// <summary>
        /// Public and writable, so assigning a new endpoint here changes the target for every
        /// instance and caller.
        /// </summary>
        public static string URL = "http://ticket.vendor.example/portal/service.php";
        public static string file_URL = "http://ticket.vendor.example/portal/file_upload.php";
        /// <summary>
        /// post reports service-side failure text through this delegate rather than throwing.
        /// </summary>
        public delegate void WriteLogDelegate(string Message);
        private NameValueCollection nvc;

        public satinPost()
        {
            // ParseQueryString on an empty string gives an empty collection whose ToString yields
            // URL-encoded "a=1&b=2" text, which post sends as the request body.
            nvc = System.Web.HttpUtility.ParseQueryString(string.Empty);
        }
        public void add(string name, string value)
        {
            nvc.Add(name, value) ;
        }
        /// <summary>
        /// Returns 0 when the upload completes and -1 on a WebException, whether or not a server
        /// reply came back; exceptions of other types reach the caller.
        /// </summary>
        public int postfile(string Filename, string folder, bool debug = false)
        {
            var client = new WebClient();
            try
            {
                // The folder is escaped so that spaces or '&' cannot break the query string; for
                // example "site 1" is sent as "site%201".
                client.UploadFile(file_URL + "?site="+ Uri.EscapeDataString(folder), Filename);
                return 0;
            }
            catch (System.Net.WebException e)
            {
                // Response is null when no HTTP reply arrived at all, such as on a connection
                // failure.
                var httpResponse = (HttpWebResponse)e.Response;
                if (httpResponse == null) return -1;
                // The error body is read to the end and closed, then discarded; only the -1 code
                // reaches the caller.
                Stream objStream = httpResponse.GetResponseStream();
                StreamReader objReader = new StreamReader(objStream, Encoding.GetEncoding("utf-8"));
                objReader.ReadToEnd();
                objReader.Close();
                return -1;
            }
            
        }

        public int print()
        {
            StreamWriter fs = new StreamWriter(File.Open("c:\\satin\\sql\\" + nvc["record_type"] + ".sql", FileMode.Create));
            fs.WriteLine("DROP TABLE IF EXISTS `" + nvc["record_type"] + "`;");
            fs.WriteLine("CREATE TABLE IF NOT EXISTS  `" + nvc["record_type"] + "`(");
            fs.WriteLine("`id` int(11) NOT NULL AUTO_INCREMENT,");
            foreach (string field in nvc.AllKeys)
            {
                // Every added field becomes a varchar(32) column, whatever its value looks like.
                if (field != "record_type" && field != "action") fs.WriteLine("`" + field + "` varchar(32) NOT NULL,");
                
            }           
            fs.WriteLine("`changed` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,");
            fs.WriteLine("PRIMARY KEY (`id`)");
            fs.WriteLine(") ENGINE=InnoDB  DEFAULT CHARSET=latin1 AUTO_INCREMENT=219 ;");

            fs.WriteLine("/*****/");
            fs.Write("INSERT INTO  `" + nvc["record_type"] + "`(");
            foreach (string field in nvc.AllKeys)
            {
                if(field != "record_type" && field != "action") fs.Write("`" + field + "`,");
            }
            fs.WriteLine(") ");
            fs.Write("VALUES (\"");
            foreach (string field in nvc.AllKeys)
            {
                // Writes a PHP-style expression per field that reads the posted value under that
                // field's name.
                if (field != "record_type" && field != "action") fs.Write("'\".$_POST[\" " + field + "\"].\"',");
            }
            fs.WriteLine("\");");
            fs.WriteLine("/*****/");


            // Second section: a quoted, concatenated CREATE TABLE for a local database, with its
            // own autoincrement _id plus id, one text column per field, and changed.
            fs.WriteLine("\"CREATE TABLE IF NOT EXISTS " + nvc["record_type"] + "(_id integer primary key autoincrement,\"");
            fs.WriteLine("+ \"id integer NULL, \"");
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("   + \"" + field + " text NULL, \"");
            }
            fs.WriteLine("+ \"changed text NULL) \";");

            fs.WriteLine("/*****/");
            // These sections write, in turn, field declarations, a parameter list, the constructor
            // assignments (written twice), and cursor column lookups, each using the same field
            // order.
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("   public String " + field + ";");
            }
            fs.WriteLine("/*****/");
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("   String "+field+",");
            }
            fs.WriteLine("/*****/");
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("   this." + field + " = " + field + ";");
            }
            fs.WriteLine("/*****/");
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("   this."+field+" = "+ field + ";");
            }
            fs.WriteLine("/*****/");
            foreach (string field in nvc.AllKeys)
            {
                if (field != "record_type" && field != "action") fs.WriteLine("c.getString(c.getColumnIndex(\"" + field + "\")),");
            }
            fs.WriteLine("/*****/");
            // Writes one layout TableRow per field. The label turns underscores into spaces
            // ("room_rate" becomes "room rate"), and the value view's id is record_type + "_" +
            // field.
            foreach (string field in nvc.AllKeys)
            {
                if (field == "record_type" || field == "action") continue;
                fs.WriteLine("<TableRow>");
                fs.WriteLine("<TextView");
                fs.WriteLine("    android:padding=\"3dip\"");
                fs.WriteLine("   android:text=\""+field.Replace("_"," ") + "\"");
                fs.WriteLine("    android:textColor=\"@drawable/green\"");
                fs.WriteLine("    android:textStyle=\"bold\" />");
                fs.WriteLine("<TextView");
                fs.WriteLine("    android:id=\"@+id/"+nvc["record_type"] + "_"+field+"\"");
                fs.WriteLine("    android:gravity=\"right\"");
                fs.WriteLine("    android:padding=\"3dip\"");
                fs.WriteLine("    android:text=\" \"");
                fs.WriteLine("    android:textColor=\"@drawable/black\" />");
                fs.WriteLine("</TableRow>");
            }
            fs.WriteLine("/*****/");
            foreach (string field in nvc.AllKeys)
            {
                // Last section: one setText line per field, binding the view id built above to the
                // item's field of the same name.
                if (field != "record_type" && field != "action") fs.WriteLine("((TextView)rootView.findViewById(R.id."+ nvc["record_type"] + "_"+field+ ")).setText(mItem." + field + ");");
            }

            fs.Close();
            return 0;
        }
        /// <summary>
        /// Sends the collection once and returns a code. It returns 404 if the request stream
        /// cannot be opened, the HTTP status when the server answers with an error, and 500 on
        /// other failures or an unparsable reply. Otherwise it returns the numeric status at the
        /// front of the reply body.
        /// </summary>
        public int post(WriteLogDelegate wl, bool debug = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(URL);
            // When a system proxy applies, the request is given an explicit proxy for that address
            // that uses the logged-on user's default credentials.
            var proxy = request.Proxy;
            if (proxy != null)
            {
                var proxyURI = proxy.GetProxy(request.RequestUri).ToString();
                request.UseDefaultCredentials = true;
                try
                {
                    request.Proxy = new WebProxy(proxyURI, false) { Credentials = CredentialCache.DefaultCredentials };
                }

                catch
                {
                    // Maybe we lost our connection and had a cached proxy url?
                    // Reset the request back to a vanilla state.
                    request = (HttpWebRequest)WebRequest.Create(URL);
                }
            }
            var myUsername = "USERNAME_PLACEHOLDER";
            var myPassword = "PASSWORD_PLACEHOLDER";
            // Credentials are set both for the handler and as an explicit Basic header, so the
            // first request already carries them without waiting for a challenge.
            request.Credentials = new NetworkCredential(myUsername, myPassword);
            request.PreAuthenticate = true;
            var svcCredentials = System.Convert.ToBase64String(
    System.Text.Encoding.UTF8.GetBytes(myUsername + ":" + myPassword));
            request.Headers.Add("Authorization", "Basic " + svcCredentials);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            Stream stream = null;
            try
            {
                // This is the first network step, so an unreachable host usually fails here and is
                // logged through wl.
                stream = request.GetRequestStream();
            }
            catch (Exception e)
            {
                wl("Problem accessing website " + e.Message);
                return 404;
            }
            // The body is the collection's URL-encoded text, for example
            // "action=log&errorlevel=-6".
            var data = Encoding.UTF8.GetBytes(nvc.ToString());
            stream.Write(data, 0, data.Length);
            stream.Close();

            HttpWebResponse httpResponse = null;

            try
            {
                httpResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException e)
            {
                // A WebException with a response means the server answered with an error status.
                // Its body is drained, and the status number, such as 403, is returned.
                httpResponse = (HttpWebResponse)e.Response;
                if (httpResponse == null)
                {
                    return 500;
                }
                Stream objStream = httpResponse.GetResponseStream();
                StreamReader objReader = new StreamReader(objStream, Encoding.GetEncoding("utf-8"));
                objReader.ReadToEnd();
                objReader.Close();
                 return (int)httpResponse.StatusCode;
            }
            catch (Exception)
            {
                return 500;
            }

            Stream statusStream = httpResponse.GetResponseStream();
            StreamReader statusObjReader = new StreamReader(statusStream, Encoding.GetEncoding("utf-8"));
            string tmp = statusObjReader.ReadToEnd();
            statusObjReader.Close();
            // The reply is expected as "status|message". "0|ok" returns 0. "3|Bad site" logs
            // "Failed:Bad site" and returns 3. A body like "oops" cannot be parsed, so the whole
            // body is logged and 500 is returned.
            string[] vals = tmp.Split('|');
            int status = 0;
            if (!int.TryParse(vals[0], out status))
            {
                wl("Failed:" + tmp);
                return 500;
            }
            if (status != 0)
            {
                wl("Failed:" + (vals.Length > 1 ? vals[1] : tmp));
            }
            return status;


        }
    }


}
