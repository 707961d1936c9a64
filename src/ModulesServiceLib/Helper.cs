/*
 * Resolves two folders the service works from: the one holding the running executable, and a fixed
 * watchdog folder under the machine-wide application data folder.
 */
using System.IO;
using System.Reflection;

namespace ModulesServiceLib
{
    public class Helper
    {
        public static string GetDirectoryOfService()
        {
            // Uses the entry assembly, not this library, so the result is the folder of the host
            // executable that loaded it.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        public static string GetWatchdogDirectory()
        {
            var commonPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonPath, "Example Vendor", "Building Operation", "Project Configuration Tool", "watchdog");
        }
    }
}
