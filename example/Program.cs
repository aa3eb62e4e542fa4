using System;
using webServices;

namespace example
{
    // Uses the library as a cm-put service would, in the service home given as the first argument
    // (ending in a separator, holding its stash folder), which is also the working directory.
    public class Program
    {
        public static void Main(string[] args)
        {
            webService.process = "cm-put";
            webService.logFileName = "cm-put.txt";
            webService.Source = "example";
            webService.availabilityfile = args[0] + "availability.txt";
            SatinServiceHelper.filepath = args[0];

            SatinServiceHelper.WriteLog("example started, version " + SatinServiceHelper.getVersion());
            SatinServiceHelper.setConfigValue("getid", "hotel");
            SatinServiceHelper.setConfigValue("getpw", "secret");
            string[] credentials = SatinServiceHelper.getCredentials();
            Console.WriteLine("credentials: " + credentials[0] + " / " + credentials[1] + " (stored encrypted)");
            Console.WriteLine("next id: " + SatinServiceHelper.GetNextID());
            SatinServiceHelper.writeInfile("OK", "example in-file");
            SatinServiceHelper.checkPortal();
            SatinServiceHelper.WriteLog("example error report", -1);
        }
    }
}
