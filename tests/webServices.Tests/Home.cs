/*
 * Test fixture that gives each test a fresh temporary service home with a stash folder. The home
 * is set as both the working directory and the helper's filepath, and the static service settings
 * are reset. Dispose restores the old directory and deletes the home.
 */
using System;
using System.IO;
using webServices;

namespace webServices.Tests
{
    // A service home (with its stash folder) as filepath and working directory, as a cm-put service runs in.
    public class Home : IDisposable
    {
        protected readonly string home;
        private readonly string oldDirectory = Directory.GetCurrentDirectory();

        public Home()
        {
            // The trailing separator matters because paths are built by plain concatenation, such
            // as home + "stash".
            home = Path.Combine(Path.GetTempPath(), "satin-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(home + "stash");
            Directory.SetCurrentDirectory(home);
            SatinServiceHelper.filepath = home;
            // The field is static, so sections set by an earlier test would otherwise carry over.
            SatinServiceHelper.CmIniSections = null;
            webService.process = "cm-put";
            webService.logFileName = "cm-put.txt";
            webService.Source = "test";
            webService.availabilityfile = home + "availability.txt";
        }

        protected string Read(string name)
        {
            return File.ReadAllText(home + name);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(oldDirectory);
            Directory.Delete(home, true);
        }
    }
}
