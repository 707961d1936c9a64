/*
 * Manages the set of modules from the ModulesToMonitor section. Load builds one MonitorableModule
 * per entry with its placeholders filled in, and Start launches them in order and arms a 10 s
 * check. If that check finds any module not running, the whole set is stopped and started again.
 * Stop and Restart share a lock so that a stop cannot be followed by a restart that relaunches the
 * modules.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Timers;
using System.Threading;

namespace ModulesServiceLib
{
    public class MonitoredModules
    {
        private System.Timers.Timer _restartHandlerTimer;
        private List<MonitorableModule> MonitorObjects = new List<MonitorableModule>();
        private readonly Configuration _configuration;
        private readonly object _restart_lock = new object();
        private string _output_path;

        public MonitoredModules(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Needs a non-null configuration. Entries are appended, so Load is called once per
        /// instance.
        /// </summary>
        public void Load(int broker_port, string output_path, string card_type, string card_name, string vm_template_path, int user_module_port)
        {
            _output_path = output_path;

            var section = (ModulesToMonitorSection)_configuration.GetSection("ModulesToMonitor");
            foreach (ModulesToMonitorInstancElement elem in section.Instances)
            {
                // Each placeholder is replaced literally; for example "-p {broker_port} -o
                // {output_path}" with 9090 and C:\out becomes "-p 9090 -o C:\out". A null value,
                // such as a missing card_type, deletes its placeholder.
                var args = elem.Args.Replace(@"{broker_port}", broker_port.ToString());
                args = args.Replace(@"{output_path}", output_path);
                args = args.Replace(@"{card_type}", card_type);
                args = args.Replace(@"{card_name}", card_name);
                args = args.Replace(@"{vm_template_path}", vm_template_path);
                args = args.Replace(@"{user_module_port}", user_module_port.ToString());
                args = args.Replace(@"{service_path}", Helper.GetDirectoryOfService());

                var module = new MonitorableModule(_configuration);
                module.Init(elem.Name, elem.Executable, args);
                MonitorObjects.Add(module);
            }
        }

        public void Start()
        {
            foreach (var module in MonitorObjects)
            {
                module.Start();
            }
            // A new timer is made on each Start, which is how Restart re-arms the check after its
            // own Stop.
            _restartHandlerTimer = new System.Timers.Timer(10*1000);
            _restartHandlerTimer.Elapsed += new ElapsedEventHandler(RestartHandler);
            _restartHandlerTimer.AutoReset = true;
            _restartHandlerTimer.Start();
        }

        public void Stop()
        {
            // waits for a restart under way, so none starts the modules again after this stop
            lock (_restart_lock)
            {
                // Null when Stop comes before any Start.
                if (_restartHandlerTimer != null)
                {
                    _restartHandlerTimer.Stop();
                }
            }
            var items = new List<MonitorableModule>(MonitorObjects);
            // Modules are stopped in reverse launch order.
            items.Reverse();
            foreach (var module in items)
            {
                module.Stop();
            }
            var done = false;
            // wait until all modules has stopped.
            for (var i = 0; i < 20 && !done; i++)
            {
                Logger.Log(String.Format("Checking ({0}) if all modules stopped...", (i + 1).ToString()));
                done = true;
                foreach (var module in items)
                {
                    if (module.IsRunning())
                    {
                        Logger.Log(String.Format("module {0} not stopped yet", module.DisplayName));
                        done = false;
                    }
                }
                Thread.Sleep(1000);
            }
        }
        public void Restart()
        {
            lock (_restart_lock)
            {
                // a stop came first: the modules stay stopped
                if (!_restartHandlerTimer.Enabled)
                {
                    return;
                }
                Logger.Log(String.Format("restarting all modules"));
                // Stop takes the same lock again on this thread, which the reentrant lock allows.
                Stop();
                Start();
            }
        }
        /// <summary>
        /// Runs on a timer thread every 10 s. A single stopped module is enough to restart all of
        /// them, and any exception is logged here.
        /// </summary>
        public void RestartHandler(Object source, ElapsedEventArgs e)
        {
            try
            {
                var run = false;
                foreach (var module in MonitorObjects)
                {
                    if (!module.IsRunning())
                    {
                        Logger.Log(String.Format("module {0} not running, restart needed", module.DisplayName));
                        run = true;
                        break;
                    }
                }
                if (run)
                {
                    Restart();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Restart handler exception: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// A snapshot of names and running flags at the time of the call; later changes are not
        /// reflected.
        /// </summary>
        public List<ModuleInfo> GetModuleInfos()
        {
            var infos = new List<ModuleInfo>();
            foreach (var module in MonitorObjects)
            {
                var info = new ModuleInfo();
                info.Name = module.DisplayName;
                info.IsRunning = module.IsRunning();
                infos.Add(info);
            }
            return infos;
        }
    }
}
