// Stand-in for System.Management (WMI) and the USB hub, which this machine lacks: only the members
// that the service calls. A watcher polls the USB devices at the interval named in its query's
// WITHIN and raises the query's event (__InstanceCreationEvent for a device that appeared,
// __InstanceDeletionEvent for one that went) with a TargetInstance whose DeviceID reads
// USB\VID_xxxx&PID_xxxx\<serial>. The devices are the folders holding idVendor, idProduct and serial
// in a folder laid out like /sys/bus/usb/devices: the setting USB_DEVICES_FOLDER names it, and that
// path is the default.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        internal readonly string Query;

        public WqlEventQuery(string queryOrEventClassName)
        {
            Query = queryOrEventClassName;
        }
    }

    public class PropertyData
    {
        public string Name { get; }
        public object Value { get; }

        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ManagementBaseObject
    {
        public PropertyData[] Properties { get; }

        internal ManagementBaseObject(params PropertyData[] properties)
        {
            Properties = properties;
        }

        public object this[string propertyName]
        {
            get { return Properties.First(p => p.Name == propertyName).Value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; }

        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }
    }

    public class ManagementEventWatcher
    {
        readonly bool creation;
        readonly int within;
        volatile bool running;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            creation = query.Query.Contains("__InstanceCreationEvent");
            within = int.Parse(Regex.Match(query.Query, @"WITHIN (\d+)").Groups[1].Value);
        }

        public void Start()
        {
            HashSet<string> seen = Devices();
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(within * 1000);
                    HashSet<string> now = Devices();
                    foreach (string deviceId in creation ? now.Except(seen) : seen.Except(now))
                    {
                        if (running)
                            Raise(deviceId);
                    }
                    seen = now;
                }
            }) { IsBackground = true }.Start();
        }

        // Safe from a handler: the watcher's thread ends once the event being handled returns.
        public void Stop()
        {
            running = false;
        }

        void Raise(string deviceId)
        {
            ManagementBaseObject target = new ManagementBaseObject(new PropertyData("DeviceID", deviceId));
            try
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new PropertyData("TargetInstance", target))));
            }
            catch (Exception e)
            {
                // As under WMI, a handler that throws ends its own event, not the watcher.
                Console.Error.WriteLine("EventArrived handler: " + e.Message);
            }
        }

        static HashSet<string> Devices()
        {
            string folder = Environment.GetEnvironmentVariable("USB_DEVICES_FOLDER") ?? "/sys/bus/usb/devices";
            HashSet<string> deviceIds = new HashSet<string>();
            if (!Directory.Exists(folder))
                return deviceIds;
            foreach (string device in Directory.GetDirectories(folder).Where(d => File.Exists(Path.Combine(d, "idVendor"))))
            {
                deviceIds.Add(string.Format(@"USB\VID_{0}&PID_{1}\{2}", Read(device, "idVendor").ToUpperInvariant(),
                    Read(device, "idProduct").ToUpperInvariant(), Read(device, "serial")));
            }
            return deviceIds;
        }

        static string Read(string device, string name)
        {
            string file = Path.Combine(device, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : Path.GetFileName(device);
        }
    }
}
