/*
 * Static settings that the library shares: the process name, the log file, the source and the
 * availability file.
 */
namespace webServices
{
    public class webService
    {
        public static string process;
        public static string logFileName;
        public static string Source;
        public static string availabilityfile;
    }
}
