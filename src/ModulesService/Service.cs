/*
 * Hosts ModulesServiceCore as a system service: OnStart creates a new core and starts it with the
 * service arguments, OnStop stops it, and power events suspend or resume it. OnStop and
 * OnPowerEvent both use _core, which only OnStart sets.
 */
using System.ServiceProcess;
using ModulesServiceLib;

namespace ModulesService
{
    public class Service : ServiceBase
    {
        public Service()
        {
            ServiceName = "ModulesService";
            // Without this flag the host never calls OnPowerEvent.
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            _core = new ModulesServiceCore(true);
            _core.Start(args);
        }

        protected override void OnStop()
        {
            _core.Stop();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                _core.Suspend();
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                _core.Resume();
            }
            // True grants the power request for every status, including those ignored above.
            return true;
        }

        private ModulesServiceCore _core;
    }
}
