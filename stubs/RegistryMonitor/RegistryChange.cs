/*
 * Stand-in for the RegistryMonitor library, which is not shipped here. Each watcher subscribes to a
 * WMI registry event for the given hive and key paths, and raises its event with the fields WMI
 * reports. RegistryKeyChange uses RegistryTreeChangeEvent, so a change anywhere under a watched key
 * is reported, with KeyPath set to that watched key (the event's RootPath); RegistryValueChange uses
 * RegistryValueChangeEvent. Key paths are passed as WQL string contents, that is with each backslash
 * doubled, as the callers write them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace RegistryMonitor
{
    public abstract class RegistryChange
    {
        private readonly ManagementEventWatcher watcher;

        protected RegistryChange(string eventClass, string condition)
        {
            watcher = new ManagementEventWatcher(new WqlEventQuery(eventClass, condition));
            watcher.EventArrived += (sender, e) => OnEventArrived(e.NewEvent);
        }

        protected static string AnyOf(string property, IEnumerable<string> values)
        {
            return "(" + string.Join(" OR ", values.Select(v => property + "='" + v + "'")) + ")";
        }

        protected abstract void OnEventArrived(ManagementBaseObject e);

        public void Start()
        {
            watcher.Start();
        }

        public void Stop()
        {
            watcher.Stop();
        }
    }

    public class RegistryKeyChangeData
    {
        public ulong TIME_CREATED;
        public string Hive;
        public string KeyPath;
    }

    public class RegistryKeyChangedEventArgs : EventArgs
    {
        public RegistryKeyChangeData RegistryKeyChangeData;
    }

    public class RegistryKeyChange : RegistryChange
    {
        public event EventHandler<RegistryKeyChangedEventArgs> RegistryKeyChanged;

        public RegistryKeyChange(string hive, List<string> keyPaths)
            : base("RegistryTreeChangeEvent", "Hive='" + hive + "' AND " + AnyOf("RootPath", keyPaths))
        {
        }

        protected override void OnEventArrived(ManagementBaseObject e)
        {
            RegistryKeyChanged?.Invoke(this, new RegistryKeyChangedEventArgs
            {
                RegistryKeyChangeData = new RegistryKeyChangeData
                {
                    TIME_CREATED = (ulong)e["TIME_CREATED"],
                    Hive = (string)e["Hive"],
                    KeyPath = (string)e["RootPath"]
                }
            });
        }
    }

    public class RegistryValueChangeData
    {
        public ulong TIME_CREATED;
        public string Hive;
        public string KeyPath;
        public string ValueName;
    }

    public class RegistryValueChangedEventArgs : EventArgs
    {
        public RegistryValueChangeData RegistryValueChangeData;
    }

    public class RegistryValueChange : RegistryChange
    {
        public event EventHandler<RegistryValueChangedEventArgs> RegistryValueChanged;

        public RegistryValueChange(string hive, string keyPath, List<string> valueNames)
            : base("RegistryValueChangeEvent", "Hive='" + hive + "' AND KeyPath='" + keyPath + "' AND " + AnyOf("ValueName", valueNames))
        {
        }

        protected override void OnEventArrived(ManagementBaseObject e)
        {
            RegistryValueChanged?.Invoke(this, new RegistryValueChangedEventArgs
            {
                RegistryValueChangeData = new RegistryValueChangeData
                {
                    TIME_CREATED = (ulong)e["TIME_CREATED"],
                    Hive = (string)e["Hive"],
                    KeyPath = (string)e["KeyPath"],
                    ValueName = (string)e["ValueName"]
                }
            });
        }
    }
}
