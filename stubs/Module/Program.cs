// Stand-in for the product's module programs, which are not in this repository.
// Module.exe NAME [ARGS...]: writes "Running" into the watchdog file NAMEModule about
// once a second and exits when it reads the line "stop" (or the end of input).
using System;
using System.IO;
using System.Threading;

namespace Module
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // the folder of Helper.GetWatchdogDirectory(): ModulesService starts this program by a
            // path that Mono's loader does not take as its folder, so ModulesServiceLib.dll is not found
            var common_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var watchdog_directory = Path.Combine(common_path, "Example Vendor", "Building Operation", "Project Configuration Tool", "watchdog");
            Directory.CreateDirectory(watchdog_directory);
            var watchdog_file = Path.Combine(watchdog_directory, args[0] + "Module");
            using (new Timer(state => File.WriteAllText(watchdog_file, "Running"), null, 0, 1000))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line != "stop")
                {
                }
            }
        }
    }
}
