/*
 * Owns the WCF host around one static ModuleStates object. Start reopens the host, Stop closes it,
 * and Update writes status into the shared object only while the host is open.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ModulesServiceLib
{
    internal class ModulesServiceLibHost
    {
        internal static void Start()
        {
            if (host != null)
            {
                // A host left open by an earlier Start is closed first, so repeated starts such as
                // Resume do not stack hosts.
                host.Close();
            }
            // Hosting an existing instance requires Single instance mode on ModuleStates. The
            // stored list lives in that object, so it survives a close and reopen.
            host = new ServiceHost(service);
            host.Open();
        }

        internal static void Stop()
        {
            if (host != null)
            {
                host.Close();
                host = null;
            }
        }

        internal static void Update(List<ModuleInfo> infos)
        {
            try
            {
                if (host != null)
                {
                    service.Update(infos);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Update failed to start due to {0}", ex.Message));
            }
        }

        private static ServiceHost host = null;
        private static ModuleStates service = new ModuleStates();
    }
}
