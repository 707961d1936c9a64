/*
 * Runs ModulesService.exe under mono with "--console" in a folder prepared by ServiceRun and
 * checks the results through the log file, exit code, created folders and watchdog files. Each
 * test waits for log lines with WaitFor, which fails after about 30 seconds.
 */
using System;
using System.IO;
using System.Threading;
using ModulesServiceLib;
using Xunit;

namespace ModulesService.Tests
{
    public class ConsoleStartTests
    {
        /// <summary>
        /// ServiceRun splits this on ';' and then '=', so values must contain neither.
        /// </summary>
        private const string Ports = "broker_port=9090;user_module_port=9091";

        [Fact]
        public void StartsModulesWithTheirArgumentsAndStopsThemOnEnter()
        {
            // The expected command line below shows how these are filled: broker_port from the
            // first console argument 9292 rather than 9090, output_path from the second argument
            // argout, vm_template_path without its trailing backslash and service_path as the run
            // folder.
            var arguments = "ConsoleA {broker_port} {output_path} {card_type} {card_name} {vm_template_path} {user_module_port} {service_path}";
            using (var run = new ServiceRun(Ports + @";output_path=out\;card_type=CT;card_name=CN;vm_template_path=vm\", ("ConsoleA", arguments), ("ConsoleB", "ConsoleB")))
            {
                var service = run.StartConsole("9292 argout");
                run.WaitFor("Service started");
                Assert.Contains(String.Format("Starting... 'ConsoleA' (Module.exe ConsoleA 9292 argout CT CN vm 9091 {0})", run.Folder), run.Log);
                // The folder named by the output_path setting is still created, although the
                // argument passed on is argout.
                Assert.True(Directory.Exists(Path.Combine(run.Folder, "out")));

                // An empty line ends Console.ReadLine in Main, which then stops the core.
                service.StandardInput.WriteLine();
                Assert.True(service.WaitForExit(30000));
                var log = run.Log;
                // Modules are expected to stop in reverse of their configured order.
                Assert.True(log.IndexOf("Stopping... 'ConsoleB'") < log.IndexOf("Stopping... 'ConsoleA'"));
                Assert.Contains("'ConsoleA' stopped", log);
                Assert.Contains("'ConsoleB' stopped", log);
                Assert.Contains("Service stopped", log);
            }
        }

        [Fact]
        public void BrokerPortThatIsNotANumberFailsTheStart()
        {
            using (var run = new ServiceRun("broker_port=nine;user_module_port=9091", ("BadPort", "BadPort")))
            {
                var service = run.StartConsole("");
                Assert.True(service.WaitForExit(30000));
                Assert.NotEqual(0, service.ExitCode);
                Assert.Contains("Service failed to start due to nine is not a valid port number for the broker", run.Log);
                // The start must fail before any module is launched.
                Assert.DoesNotContain("Starting...", run.Log);
            }
        }

        [Fact]
        public void ModuleWithoutWatchdogFileIsKilledAndAllModulesAreRestarted()
        {
            // the stand-in of RestartSilent writes the watchdog file of another name
            using (var run = new ServiceRun(Ports + ";watchdog_running=2", ("RestartSilent", "RestartSilent_"), ("RestartHealthy", "RestartHealthy")))
            {
                // With watchdog_running=2, RestartSilent's own file never appears, because its
                // module writes RestartSilent_Module.
                run.StartConsole("");
                run.WaitFor("'RestartSilent' no watchdog file");
                run.WaitFor("'RestartSilent' stopped for some reason");
                run.WaitFor("restarting all modules");
                run.WaitFor("'RestartHealthy' stopped");
                // A count of 2 means the first start plus the start after the restart.
                run.WaitFor("Starting... 'RestartSilent'", 2);
                run.WaitFor("Starting... 'RestartHealthy'", 2);
            }
        }

        [Fact]
        public void ModuleThatFailsToStartRestartsAllAndAStopWaitsForTheRestart()
        {
            using (var run = new ServiceRun(Ports, ("NoExecutable", "NoExecutable"), ("Restarted", "Restarted")))
            {
                var config = Path.Combine(run.Folder, "ModulesService.exe.config");
                // The Replace text must match the attribute order ServiceRun writes; Missing.exe
                // is not in the folder, so that module cannot start.
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"NoExecutable\" executable=\"Module.exe\"", "\"NoExecutable\" executable=\"Missing.exe\""));
                var service = run.StartConsole("");
                run.WaitFor("module NoExecutable not running, restart needed");
                service.StandardInput.WriteLine();
                Assert.True(service.WaitForExit(30000));
                // Exit code 0 shows the stop completed normally while a restart was pending.
                Assert.Equal(0, service.ExitCode);
                // the module started again by the restart is stopped too
                Assert.Equal(2, run.Count("'Restarted' stopped"));
            }
        }

        [Fact]
        public void WatchdogKillsOnStaleRunningOrOldOtherContentOnly()
        {
            var watchdog_directory = Helper.GetWatchdogDirectory();
            Directory.CreateDirectory(watchdog_directory);
            var modules = new[] { ("WatchStale", "WatchStale_"), ("WatchOld", "WatchOld_"), ("WatchIdle", "WatchIdle_") };
            // Each module writes NAME_Module, so the files written below keep the content and ages
            // set here.
            using (var run = new ServiceRun(Ports + ";watchdog_running=2;watchdog_not_running=60", modules))
            {
                // Against thresholds of 2 s running and 60 s otherwise: WatchStale is Running and
                // 10 s old, WatchOld is Idle and 120 s old, and WatchIdle is Idle and only 10 s
                // old, so only WatchIdle must be left alive.
                WriteWatchdogFile(watchdog_directory, "WatchStale", "Running", 10);
                WriteWatchdogFile(watchdog_directory, "WatchOld", "Idle", 120);
                WriteWatchdogFile(watchdog_directory, "WatchIdle", "Idle", 10);
                run.StartConsole("");
                run.WaitFor("'WatchStale' running watchdog: 2s");
                run.WaitFor("'WatchOld' not running watchdog: 60s");
                // Waits past the 2 s threshold so that a kill of WatchIdle would already be
                // logged.
                Thread.Sleep(3000);
                Assert.DoesNotContain("'WatchIdle' stopped", run.Log);
            }
        }

        private static void WriteWatchdogFile(string watchdog_directory, string name, string content, int age_seconds)
        {
            var path = Path.Combine(watchdog_directory, name + "Module");
            File.WriteAllText(path, content);
            // Backdating the write time is what makes the file look old.
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(-age_seconds));
        }
    }
}
