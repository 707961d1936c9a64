/*
 * Each instance copies the built programs into its own Folder and writes a config built from the
 * test's settings; tests then launch processes there with Start or StartConsole. Log and Count
 * reread the whole log file on every call, and WaitFor polls Count until enough matches appear.
 * Dispose finds processes to end through /proc, so teardown only works where that exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ModulesServiceLib;
using Xunit;

namespace ModulesService.Tests
{
    // The built ModulesService.exe and Module.exe in a temporary folder, with the shipped
    // ModulesService.exe.config holding the test's settings ("key=value;...") and modules.
    // Dispose ends every process started from that folder and removes the modules' watchdog files.
    public class ServiceRun : IDisposable
    {
        /// <summary>
        /// _names must be set first because DeleteWatchdogFiles reads it; files left by earlier
        /// runs are removed so they cannot pass for live modules.
        /// </summary>
        public ServiceRun(string settings, params (string name, string arguments)[] modules)
        {
            _names = modules.Select(module => module.name).ToArray();
            DeleteWatchdogFiles();
            Directory.CreateDirectory(Folder);
            var build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "ModulesService.exe", "ModulesServiceLib.dll", "log4net.dll", "Module.exe" })
            {
                File.Copy(Path.Combine(build, file), Path.Combine(Folder, file));
            }
            var config = XDocument.Load(Path.Combine(build, "ModulesService.exe.config"));
            var app_settings = config.Root.Element("appSettings");
            // The shipped entries are removed so only the test's values apply; both elements must
            // exist in the shipped config, or Element returns null and the call throws.
            app_settings.RemoveNodes();
            // Only the first two parts of each pair are used, so a value with '=' is cut short.
            foreach (var setting in settings.Split(';').Select(pair => pair.Split('=')))
            {
                app_settings.Add(new XElement("add", new XAttribute("key", setting[0]), new XAttribute("value", setting[1])));
            }
            var modules_to_monitor = config.Root.Element("ModulesToMonitor");
            modules_to_monitor.RemoveNodes();
            foreach (var module in modules)
            {
                // Every module runs Module.exe; its arguments attribute is the template the
                // service fills in.
                modules_to_monitor.Add(new XElement("ModuleToMonitor", new XAttribute("name", module.name), new XAttribute("executable", "Module.exe"),
                    new XAttribute("arguments", module.arguments), new XAttribute("brokername", "Broker")));
            }
            config.Save(Path.Combine(Folder, "ModulesService.exe.config"));
        }

        /// <summary>
        /// A new GUID per instance keeps runs apart, and Dispose finds this run's processes by this
        /// path in their command lines.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ModulesServiceTest" + Guid.NewGuid().ToString("N"));

        public Process Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments);
            // UseShellExecute must be false for redirection; redirected input lets a test send the
            // Enter that stops a console run.
            info.UseShellExecute = false;
            info.WorkingDirectory = Folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            var process = Process.Start(info);
            // Output is read asynchronously and discarded so a full pipe cannot block the child.
            process.BeginOutputReadLine();
            return process;
        }

        public Process StartConsole(string arguments)
        {
            return Start("mono", Path.Combine(Folder, "ModulesService.exe") + " --console " + arguments);
        }

        public string Log
        {
            get
            {
                var path = Path.Combine(Folder, "ModulesService.log");
                if (!File.Exists(path))
                {
                    return "";
                }
                // FileShare.ReadWrite lets the log be read while the service still has it open for
                // writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public int Count(string text)
        {
            var log = Log;
            var count = 0;
            // Searching again one past each hit counts overlaps: "aa" in "aaa" gives 2.
            for (var at = log.IndexOf(text); at >= 0; at = log.IndexOf(text, at + 1))
            {
                count++;
            }
            return count;
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            // At most 150 checks 200 ms apart, about 30 seconds, then one last check decides.
            for (var i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        public void WaitFor(string text, int count = 1)
        {
            // On timeout the message carries the whole log.
            Assert.True(WaitUntil(() => Count(text) >= count), String.Format("'{0}' not logged {1} times:\n{2}", text, count, Log));
        }

        public void Dispose()
        {
            // Any all-digit /proc entry is a process; one whose command line mentions Folder
            // belongs to this run. Errors, such as a process that has already exited, are ignored.
            foreach (var pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(Char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine("/proc", pid, "cmdline")).Contains(Folder))
                    {
                        Process.GetProcessById(Int32.Parse(pid)).Kill();
                    }
                }
                catch (Exception)
                {
                }
            }
            DeleteWatchdogFiles();
            // Runs after the kills so no process of this run keeps writing into the folder.
            Directory.Delete(Folder, true);
        }

        private void DeleteWatchdogFiles()
        {
            var watchdog_directory = Helper.GetWatchdogDirectory();
            if (!Directory.Exists(watchdog_directory))
            {
                return;
            }
            foreach (var name in _names)
            {
                // The wildcard also matches NAME_Module files written by modules given NAME_ as
                // their argument.
                foreach (var file in Directory.GetFiles(watchdog_directory, name + "*Module"))
                {
                    File.Delete(file);
                }
            }
        }

        private readonly string[] _names;
    }
}
