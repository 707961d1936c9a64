/*
 * Chooses how the modules service runs: with "--console" first it drives a ModulesServiceCore
 * directly until standard input yields a line or ends, otherwise it hands a Service to the service
 * host.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using ModulesServiceLib;

namespace ModulesService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Logging is configured before any core exists, so everything the core logs follows
            // the config.
            log4net.Config.XmlConfigurator.Configure();
            if (args.Length > 0 && args[0] == "--console")
            {
                // stand-alone start: runs until Enter or the end of input
                var core = new ModulesServiceCore(false);
                // The flag itself is dropped before the rest reaches Start.
                core.Start(args.Skip(1).ToArray());
                Console.ReadLine();
                core.Stop();
            }
            else
            {
                ServiceBase.Run(new Service());
            }
        }
    }
}
