using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace webServices.Tests
{
    // A service home whose portal is the stand-in in stubs/portal, on a free port of 127.0.0.1 as the proxy,
    // with the registry stand-in and the site's data (External\satin-site-id.txt).
    public class Portal : Home
    {
        protected static readonly string stubs = FindStubs();
        protected readonly string data;
        protected readonly string downloads;
        private readonly Process portal;

        public Portal()
        {
            // Points Mono's registry emulation at the registry folder under stubs.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(stubs, "registry"));
            data = home + "portal" + Path.DirectorySeparatorChar;
            downloads = home + "downloads" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(downloads);
            File.WriteAllLines(home + "External\\satin-site-id.txt", new[] { "site name=Test Hotel", "site #=000012345" });
            // Port argument 0 lets the stub pick its own port; paths are quoted since they may
            // contain spaces.
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "portal", "portal.py") + "\" 0 \"" + data + "\" \"" + downloads + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            portal = Process.Start(start);
            // ReadLine blocks until the stub prints its first line, whose fourth space-separated
            // word is the port.
            string port = portal.StandardOutput.ReadLine().Split(' ')[3];
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        private static string FindStubs()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        public override void Dispose()
        {
            // The stub is killed and awaited before the base class's own cleanup runs.
            portal.Kill();
            portal.WaitForExit();
            base.Dispose();
        }
    }
}
