/*
 * Keeps the latest module status list in one shared service object and serves it over WCF. The
 * host pushes snapshots in through Update, and clients read them through GetModuleStates.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ModulesServiceLib
{
    [DataContract()]
    public class ModuleInfo
    {
        [DataMember()]
        public bool IsRunning { get { return is_running; } set { is_running = value; } }
        [DataMember()]
        public string Name { get { return name; } set { name = value; } }

        private bool is_running = true;
        private string name = "";
    }

    /// <summary>
    /// Single instance mode lets the host wrap one pre-built object, so the list pushed through
    /// Update is what every client call sees.
    /// </summary>
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.Single)]
    public class ModuleStates : IModuleStates
    {
        public List<ModuleInfo> GetModuleStates()
        {
            return _infos;
        }

        public void Update(List<ModuleInfo> infos)
        {
            // Replaces the whole list reference; the list is not merged with the earlier one.
            _infos = infos;
        }

        private List<ModuleInfo> _infos = new List<ModuleInfo>();
    }

    [ServiceContract]
    public interface IModuleStates 
    {
        /// <summary>
        /// Update is not part of the contract, so only in-process code can change the list.
        /// </summary>
        [OperationContract]
        List<ModuleInfo> GetModuleStates();
    }
}
