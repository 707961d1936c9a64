/*
 * Wraps one child process. Start launches it hidden, with stdin redirected, and arms a repeating
 * watchdog timer. The watchdog reads a per-module file and kills the process when that file goes
 * stale. Stop asks the process to exit by writing "stop" to its stdin, then arms a 10 s timer that
 * kills it if it has not exited. The exit handlers clear the running flag that MonitoredModules
 * polls, and every state change takes one lock because the timer and exit callbacks run on other
 * threads.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;

namespace ModulesServiceLib
{
    public class MonitorableModule
    {
        public MonitorableModule(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Must run before Start. The watchdog file is the watchdog folder plus the name with
        /// "Module" appended, so name "Db" gives watchdog\DbModule.
        /// </summary>
        public void Init(string name, string exec, string args)
        {
            Executable = exec;
            Args = args;
            DisplayName = name;
            _watchdog_file = Path.Combine(Helper.GetWatchdogDirectory(), name + "Module");
        }

        public string DisplayName { get; set; }

        public string Executable { get; set; }

        public string Args { get; set; }

        public string CommandLine { get { return Executable + " " + Args; } }

        /// <summary>
        /// Reads under the lock because the exit and timer callbacks change the flag from other
        /// threads.
        /// </summary>
        public bool IsRunning()
        {
            lock (_sync_lock)
            {
                return m_running;
            }
        }

        public void Start()
        {
            lock (_sync_lock)
            {
                // A Start while the module is already running does nothing.
                if (!m_running)
                {
                    if (m_shutdown != null)
                    {
                        // Stops a shutdown timer left over from an earlier Stop, so that it cannot
                        // kill the process about to be launched.
                        m_shutdown.Stop();
                    }
                    // Executable is relative to the service folder and joined with a backslash.
                    var executable = Helper.GetDirectoryOfService() + "\\" + Executable;
                    try
                    {
                        Logger.Log(String.Format("Starting... '{0}' ({1} {2})", DisplayName, Executable, Args));
                        var start_process_info = new ProcessStartInfo(executable, Args);
                        start_process_info.WindowStyle = ProcessWindowStyle.Hidden;
                        // UseShellExecute must be false to redirect stdin, and Stop relies on that
                        // redirect to send "stop".
                        start_process_info.UseShellExecute = false;
                        start_process_info.RedirectStandardInput = true;
                        m_module = new Process();
                        m_module.StartInfo = start_process_info;
                        // Needed for Exited to fire, and that handler is what clears m_running.
                        m_module.EnableRaisingEvents = true;
                        m_module.Exited += new EventHandler(this.m_module_Exited);
                        m_module.Start();
                        // Set only after the launch succeeds. If Start throws, the catch logs it
                        // and the module stays not running, and MonitoredModules' check then
                        // triggers a restart.
                        this.m_running = true;
                        Logger.Log(String.Format("'{0}' started", DisplayName));

                        {
                            // setup watchdog time to 30 seconds by default if nothing configured
                            this._watchdog_running = 30;
                            // Both intervals are in seconds, and a missing setting keeps the
                            // default.
                            if (_configuration != null && _configuration.AppSettings.Settings.AllKeys.Contains("watchdog_running"))
                            {
                                Int32.TryParse(_configuration.AppSettings.Settings["watchdog_running"].Value, out _watchdog_running);
                            }

                            // watch at work not running is 300 seconds by default
                            this._watchdog_not_running = 300;
                            if (_configuration != null && _configuration.AppSettings.Settings.AllKeys.Contains("watchdog_not_running"))
                            {
                                Int32.TryParse(_configuration.AppSettings.Settings["watchdog_not_running"].Value, out _watchdog_not_running);
                            }

                            // Ticks every _watchdog_running seconds and repeats; 30 gives 30000
                            // ms.
                            this.m_watchdog = new System.Timers.Timer(_watchdog_running * 1000);
                            this.m_watchdog.Elapsed += new ElapsedEventHandler(this.WatchdogCheck);
                            this.m_watchdog.AutoReset = true;
                            this.m_watchdog.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(String.Format("Unable to start '{0}' ({1} {2}) due to: {3}", DisplayName, executable, Args, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Only kills the process. The Exited event that follows clears m_running, and the restart
        /// check in MonitoredModules then relaunches the modules.
        /// </summary>
        private void KillModuleDueToPossibleHang()
        {
            Logger.Log(String.Format("Module '{0}' is not responding, restart needed.", DisplayName));
            this.m_module.Kill();
        }

        /// <summary>
        /// Check with watch dog file if process is still in Running state 
        /// if not then restart it
        /// if yes then wait witht rule 
        /// </summary>
        private void WatchdogCheck(Object source, ElapsedEventArgs e)
        {
            // Checks only while the module is marked running. A missing file leads to an immediate
            // kill.
            lock (_sync_lock)
            {
                if (m_running)
                {
                    if (!System.IO.File.Exists(_watchdog_file))
                    {
                        Logger.Log(String.Format("'{0}' no watchdog file", DisplayName));
                        KillModuleDueToPossibleHang();
                    }
                    else
                    {
                        var file_info = new FileInfo(_watchdog_file);
                        // The file counts as stale once it has gone untouched for longer than the
                        // running interval. With the defaults 30 and 300, a file last written 45 s
                        // ago that holds "Running" gets the process killed, while any other
                        // content keeps it alive until 300 s have passed.
                        if (DateTime.Now > (file_info.LastWriteTime + new TimeSpan(0, 0, _watchdog_running)))
                        {
                            // The whole file content must equal "Running" exactly.
                            if (System.IO.File.ReadAllText(_watchdog_file) == "Running")
                            {
                                Logger.Log(String.Format("'{0}' running watchdog: {1}s", DisplayName, _watchdog_running));
                                KillModuleDueToPossibleHang();
                            }
                            else
                            {
                                if (DateTime.Now >= (file_info.LastWriteTime + new TimeSpan(0, 0, _watchdog_not_running)))
                                {
                                    Logger.Log(String.Format("'{0}' not running watchdog: {1}s", DisplayName, _watchdog_not_running));
                                    KillModuleDueToPossibleHang();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles an unexpected exit, since Stop swaps this handler out. It detaches both handlers
        /// so the old process and timer no longer call back, and stops any shutdown timer.
        /// </summary>
        private void m_module_Exited(object sender, EventArgs e)
        {
            lock (_sync_lock)
            {
                Logger.Log(String.Format("'{0}' stopped for some reason", DisplayName));
                this.m_running = false;
                this.m_module.Exited -= new EventHandler(this.m_module_Exited);
                this.m_watchdog.Elapsed -= new ElapsedEventHandler(this.WatchdogCheck);

                if (m_shutdown != null)
                {
                    m_shutdown.Stop();
                }
            }
        }

        /// <summary>
        /// Handles an exit that follows Stop. It does the same cleanup as for an unexpected exit
        /// and only logs differently.
        /// </summary>
        private void m_module_Shutdown(object sender, EventArgs e)
        {
            lock (_sync_lock)
            {
                Logger.Log(String.Format("'{0}' stopped", DisplayName));
                this.m_running = false;
                this.m_module.Exited -= new EventHandler(this.m_module_Shutdown);
                this.m_watchdog.Elapsed -= new ElapsedEventHandler(this.WatchdogCheck);

                if (m_shutdown != null)
                {
                    m_shutdown.Stop();
                }
            }
        }

        /// <summary>
        /// Fires 10 s after Stop if no exit has been seen. The kill then raises Exited, which
        /// clears m_running. The timer repeats until an exit handler stops it, so the kill is
        /// retried every 10 s.
        /// </summary>
        private void ShutdownTimoutHandler(Object source, ElapsedEventArgs e)
        {
            lock (_sync_lock)
            {
                if (m_running)
                {
                    try
                    {
                        Logger.Log(String.Format("Timeout reached when trying to stop '{0}'", DisplayName));
                        this.m_module.Kill();
                        Logger.Log(String.Format("Killed '{0}'", DisplayName));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(String.Format("Unable to kill '{0}' due to: {1}", DisplayName, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the module is not running. Otherwise it returns at once; completion is
        /// seen later through IsRunning.
        /// </summary>
        public void Stop()
        {
            lock (_sync_lock)
            {
                if (m_running)
                {
                    Logger.Log(String.Format("Stopping... '{0}'", DisplayName));
                    // Swaps the exit handler so that the coming exit is logged as a requested
                    // stop.
                    this.m_module.Exited -= new System.EventHandler(this.m_module_Exited);
                    this.m_module.Exited += new System.EventHandler(this.m_module_Shutdown);

                    // Ping the module with the 'stop' command and wait for it to stop normally -> set timeout for module to stop
                    this.m_module.StandardInput.Write("stop\n");
                    // The watchdog is stopped so it cannot kill the process during a graceful
                    // shutdown.
                    m_watchdog.Stop();

                    m_shutdown = new System.Timers.Timer(10000);
                    m_shutdown.Elapsed += new ElapsedEventHandler(this.ShutdownTimoutHandler);
                    m_shutdown.Start();
                }
            }
        }

        private readonly object _sync_lock = new object();
        private readonly Configuration _configuration;
        private bool m_running = false;
        private Process m_module;
        private System.Timers.Timer m_watchdog;
        private System.Timers.Timer m_shutdown;
        private string _watchdog_file;
        /// <summary>
        /// Both intervals are read again from configuration on each Start.
        /// </summary>
        private int _watchdog_running;
        private int _watchdog_not_running;
    }
}
