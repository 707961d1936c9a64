/*
 * Sends every service message to log4net at Info level through one logger named after this class.
 */
using System.Reflection;
using log4net;

namespace ModulesServiceLib
{
    public class Logger
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Log(string message)
        {
            logger.Info(message);
        }
    }
}
