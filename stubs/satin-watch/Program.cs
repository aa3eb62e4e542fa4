// Stand-in for the vendor's satin-watch program, for this machine only. As a watchdog it starts satin-udp and
// satin-portal in its own folder, unless they run already, each for two minutes (a copy of /bin/sleep under that
// name, since Mono finds another process by its executable file's name), and ends when neither runs any more.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace satinwatch
{
    public class Program
    {
        public static void Main()
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string[] names = { "satin-udp", "satin-portal" };
            foreach (string name in names)
            {
                if (Process.GetProcessesByName(name).Length > 0) continue;
                string program = Path.Combine(folder, name);
                File.Copy("/bin/sleep", program, true);
                Process.Start(new ProcessStartInfo(program, "120") { UseShellExecute = false });
            }
            for (int second = 0; second < 120 && Array.Exists(names, name => Process.GetProcessesByName(name).Length > 0); second++)
                Thread.Sleep(1000);
        }
    }
}
