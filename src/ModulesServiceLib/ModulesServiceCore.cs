/*
 * Runs the service lifecycle. The constructor loads ModulesService.exe.config from the
 * executable's folder. Start resolves ports and paths from it, applies command-line overrides,
 * builds and starts the monitored modules and, when running as a service, opens the WCF status
 * host. Stop tears these down, and Suspend and Resume map onto Stop and Start.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace ModulesServiceLib
{
    public class ModulesServiceCore
    {
        /// <summary>
        /// is_service decides whether Start also opens the status host; a standalone run only
        /// monitors. Any failure while opening the file is swallowed and leaves the configuration
        /// null, so every GetSetting call then returns null.
        /// </summary>
        public ModulesServiceCore(bool is_service)
        {
            _is_service = is_service;
            // read configuration to get monitored modules
            var file_name = @"ModulesService.exe.config";
            var service_path = Helper.GetDirectoryOfService();
            var path = Path.Combine(service_path, file_name);
            try
            {
                // If the folder or the file is missing, nothing is opened and the configuration
                // stays null.
                if (Directory.Exists(service_path) && File.Exists(path))
                {
                    var map = new ExeConfigurationFileMap
                                  {
                                      LocalUserConfigFilename = Path.Combine(service_path, file_name),
                                      ExeConfigFilename = Path.Combine(service_path, file_name)
                                  };
                    _configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                }
            }
            catch (Exception)
            {

            }
        }

        public void Start(string[] args)
        {
            try
            {
                // read port may be overriden in configuration
                var broker_port_setting = GetSetting("broker_port");
                // Both ports must come from configuration. A missing setting gives null, TryParse
                // fails, and Start throws before any module is launched.
                if (!Int32.TryParse(broker_port_setting, out _broker_port))
                {
                    throw new Exception(string.Format("{0} is not a valid port number for the broker", broker_port_setting));
                }
                int user_module_port;
                var user_module_setting = GetSetting("user_module_port");
                if (!Int32.TryParse(user_module_setting, out user_module_port))
                {
                    throw new Exception(string.Format("{0} is not a valid port number for user module", user_module_setting));
                }

                // read output folder from configuration
                var output = GetSetting("output_path");
                var card_type = GetSetting("card_type");
                var card_name = GetSetting("card_name");
                var vm_template_path = GetSetting("vm_template_path");

                // set output folder to value from Configuration, else use default value
                if (output != null)
                {
                    _output_path = output;
                    // Drops one trailing backslash, so C:\out\ becomes C:\out.
                    if (_output_path.EndsWith(@"\"))
                    {
                        _output_path = _output_path.Remove(_output_path.Length - 1);
                    }
                }
                else
                {
                    // Default used when there is no output_path setting: a vendor and product
                    // folder chain under the common application data folder.
                    var common_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                    _output_path = Path.Combine(common_path, "Example Vendor", "Building Operation", "Project Configuration Tool");
                }
                // The folder is created before the modules are launched with it as an argument.
                if (!Directory.Exists(_output_path))
                    Directory.CreateDirectory(_output_path);

                // set virtual machine template folder from configuration override if present
                if (vm_template_path != null)
                {
                    _vm_template_path = vm_template_path;
                    if (_vm_template_path.EndsWith(@"\"))
                    {
                        _vm_template_path = _vm_template_path.Remove(_vm_template_path.Length - 1);
                    }
                }

                // overrides from command line if present, keeping backword compatibility
                if (args.Length != 0)
                {
                    // args[0] replaces the broker port and args[1] the output path. A non-numeric
                    // args[0] makes Convert throw, and the catch below logs and rethrows it.
                    _broker_port = Convert.ToInt32(args[0]);
                }
                if (args.Length > 1)
                {
                    _output_path = args[1];
                }

                Logger.Log(string.Format("Service starting with broker port {0} and output path {1}", _broker_port.ToString(), _output_path));
                // A new MonitoredModules is built on each Start, so its module list is loaded once
                // per instance.
                _modules = new MonitoredModules(_configuration);
                _modules.Load(_broker_port, _output_path, card_type, card_name, _vm_template_path, user_module_port);
                _modules.Start();

                // on stand-alone start just the monitoring
                if (_is_service)
                {
                    ModulesServiceLibHost.Start();
                    // Pushes a snapshot taken right after start. The host keeps returning that
                    // snapshot until Update is called again.
                    ModulesServiceLibHost.Update(_modules.GetModuleInfos());
                }
                Logger.Log("Service started");
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Service failed to start due to {0}", ex.Message));
                // The failure is rethrown after logging, so the caller sees that the start failed.
                throw ex;
            }
        }

        public void Stop()
        {
            Logger.Log("Service stopping...");
            // Does nothing if the host was never opened, as in a standalone run.
            ModulesServiceLibHost.Stop();
            _modules.Stop();
            // Dropped so that the next Start builds a fresh set from configuration.
            _modules = null;
            Logger.Log("Service stopped");
            Logger.Log(" ");
            Logger.Log(" ");
            Logger.Log("________________________________________________________________________________");
            Logger.Log(" ");
        }

        public void Suspend()
        {
            Logger.Log("Suspend...");
            Stop();
            Logger.Log("... Done");
        }

        public void Resume()
        {
            Logger.Log("Resume suspend...");
            // With empty args, settings come only from configuration, so command-line overrides
            // from the first start are not applied again.
            this.Start(new string[]{ });
            Logger.Log("... Done");
        }

        /// <summary>
        /// Returns the appSettings value for name. It returns null when there is no configuration,
        /// when the key is absent or when reading throws, and callers treat null as "use the
        /// default".
        /// </summary>
        private string GetSetting(string name)
        {
            try
            {
                if (_configuration != null && _configuration.AppSettings.Settings.AllKeys.Contains(name))
                {
                    return _configuration.AppSettings.Settings[name].Value;
                }
            }
            catch (Exception)
            {
                
            }
            return null;
        }

        private int _broker_port = 9090;
        /// <summary>
        /// Always replaced in Start, either by the output_path setting or by the application data
        /// default.
        /// </summary>
        private string _output_path = Helper.GetDirectoryOfService() + @"\..\..\output";
        /// <summary>
        /// Used as is when there is no vm_template_path setting; for example, a service folder
        /// C:\svc\bin gives C:\svc\bin\..\..\external\vm.
        /// </summary>
        private string _vm_template_path = Helper.GetDirectoryOfService() + @"\..\..\external\vm";
        private bool _is_service;
        private MonitoredModules _modules;
        /// <summary>
        /// Set only in the constructor, and null when the file could not be found or opened.
        /// </summary>
        private readonly Configuration _configuration;
    }
}
