/*
 * Defines the configuration schema for the ModulesToMonitor section: a default collection of
 * ModuleToMonitor elements, each with a name key and required executable, arguments and brokername
 * attributes. MonitoredModules reads this section and builds one monitored process per element.
 */
using System.Configuration;

namespace ModulesServiceLib
{
    public class ModulesToMonitorSection : ConfigurationSection
    {
        /// <summary>
        /// The empty property name with IsDefaultCollection lets the child elements sit directly
        /// inside the section element, with no wrapper element.
        /// </summary>
        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        public ModulesToMonitorCollection Instances
        {
            get
            {
                return (ModulesToMonitorCollection)this[""];
            }
            set
            {
                this[""] = value;
            }
        }
    }

    public class ModulesToMonitorCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ModulesToMonitorInstancElement();
        }
        /// <summary>
        /// The name attribute is the key that identifies each entry in the collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ModulesToMonitorInstancElement)element).Name;
        }
        public override ConfigurationElementCollectionType CollectionType
        {
            // BasicMap together with the ModuleToMonitor element name means each entry is written
            // as its own ModuleToMonitor tag, not as add, remove or clear entries.
            get { return ConfigurationElementCollectionType.BasicMap; }
        }
        protected override string ElementName
        {
            get { return "ModuleToMonitor"; }
        }
    }

    public class ModulesToMonitorInstancElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
        [ConfigurationProperty("executable", IsRequired = true)]
        public string Executable
        {
            get { return (string)this["executable"]; }
            set { this["executable"] = value; }
        }
        [ConfigurationProperty("arguments", IsRequired = true)]
        public string Args
        {
            get { return (string)this["arguments"]; }
            set { this["arguments"] = value; }
        }
        [ConfigurationProperty("brokername", IsRequired = true)]
        public string BrokerName
        {
            get { return (string)this["brokername"]; }
            set { this["brokername"] = value; }
        }
    }
}
