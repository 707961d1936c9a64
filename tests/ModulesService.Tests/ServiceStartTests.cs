/*
 * Starts the service as a daemon through mono-service, reads module states from the ModuleStates
 * HTTP endpoint, then sends SIGTERM and checks that both modules and the service stop and the lock
 * file disappears.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ModulesServiceLib;
using Xunit;

namespace ModulesService.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void ServicePublishesModuleStatesAndStopsModulesOnTerm()
        {
            using (var run = new ServiceRun("broker_port=9090;user_module_port=9091", ("ServiceA", "ServiceA"), ("ServiceB", "ServiceB")))
            {
                var lock_file = Path.Combine(run.Folder, "lock");
                // mono-service returns once it has launched the daemon, whose process id the test
                // later reads from the lock file.
                run.Start("mono-service", String.Format("-l:{0} -d:{1} ModulesService.exe", lock_file, run.Folder)).WaitForExit();
                run.WaitFor("Service started");

                var factory = new ChannelFactory<IModuleStates>(new BasicHttpBinding(), "http://localhost:8733/ModuleStates");
                var states = factory.CreateChannel().GetModuleStates();
                factory.Close();
                // States are expected in the configured order.
                Assert.Equal(new[] { "ServiceA", "ServiceB" }, states.Select(state => state.Name));
                Assert.All(states, state => Assert.True(state.IsRunning));

                run.Start("kill", "-TERM " + File.ReadAllText(lock_file).Trim()).WaitForExit();
                run.WaitFor("'ServiceA' stopped");
                run.WaitFor("'ServiceB' stopped");
                run.WaitFor("Service stopped");
                // The lock file is expected to be removed once the daemon exits.
                Assert.True(ServiceRun.WaitUntil(() => !File.Exists(lock_file)));
            }
        }
    }
}
