// Stand-in for WMI's view of the USB bus, which this machine lacks: the devices are the lines of the
// text file named by the environment variable USB_DEVICE_LIST, one PnP device id a line, such as
// USB\VID_0421&PID_00A3\ABC. No file, no devices. Only the members UsbDeviceDetector calls are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ProgressEventArgs : EventArgs
    {
    }

    public class ManagementException : Exception
    {
    }

    public class ManagementOperationObserver
    {
        public event ProgressEventHandler Progress;
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the path and options, while System.Management's ManagementScope keeps
        /// both to connect to that namespace.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }
    }

    public class ManagementPath
    {
        public string ClassName { get; set; }
    }

    public class PropertyData
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection : KeyedCollection<string, PropertyData>
    {
        protected override string GetKeyForItem(PropertyData item)
        {
            return item.Name;
        }
    }

    public class ManagementBaseObject
    {
        public ManagementBaseObject(string className, string propertyName, object value)
        {
            ClassPath = new ManagementPath { ClassName = className };
            Properties = new PropertyDataCollection { new PropertyData { Name = propertyName, Value = value } };
        }

        public ManagementPath ClassPath { get; private set; }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            // In this stub an unknown property name throws KeyNotFoundException from the keyed
            // collection, where System.Management throws ManagementException.
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string className, string propertyName, object value)
            : base(className, propertyName, value)
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    /// <summary>
    /// Answers "SELECT property FROM class WHERE property like 'pattern'" from the device list.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly Match query;

        public ManagementObjectSearcher(string queryString)
        {
            // A query of any other form leaves the match empty, so Get builds the pattern ^$ and
            // finds no device line, where WMI would reject an invalid query with a
            // ManagementException.
            query = Regex.Match(queryString, @"SELECT\s+(\w+)\s+FROM\s+(\w+)\s+WHERE\s+\w+\s+like\s+'([^']*)'", RegexOptions.IgnoreCase);
        }

        public ManagementObjectCollection Get()
        {
            var like = new Regex("^" + Regex.Escape(query.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            return new ManagementObjectCollection(ManagementEventWatcher.ReadDevices().Where(device => like.IsMatch(device))
                .Select(device => new ManagementObject(query.Groups[2].Value, query.Groups[1].Value, device)));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The objects a query found; a list holds nothing to release.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public ManagementObjectCollection(IEnumerable<ManagementObject> found)
            : base(found)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Polls the device list every WithinInterval and raises an event for each line added or gone.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly TimeSpan interval;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private Thread poller;

        /// <summary>
        /// Only WithinInterval is used. WMI delivers just the events matching the query's event
        /// class and condition, but this watcher raises a creation or deletion event for every
        /// added or dropped line, whatever EventClassName and Condition say.
        /// </summary>
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            interval = query.WithinInterval;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            List<string> known = ReadDevices();
            stopped.Reset();
            poller = new Thread(() =>
            {
                while (!stopped.WaitOne(interval))
                {
                    List<string> now = ReadDevices();
                    Raise("__InstanceDeletionEvent", known.Except(now));
                    Raise("__InstanceCreationEvent", now.Except(known));
                    known = now;
                }
            });
            poller.Start();
        }

        public void Stop()
        {
            stopped.Set();
            if (poller != null)
            {
                poller.Join();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        internal static List<string> ReadDevices()
        {
            string file = Environment.GetEnvironmentVariable("USB_DEVICE_LIST");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new List<string>();
            }

            return File.ReadAllLines(file).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }

        private void Raise(string eventClassName, IEnumerable<string> devices)
        {
            foreach (string device in devices.ToList())
            {
                string dependent = @"\\" + Environment.MachineName + @"\root\cimv2:Win32_PnPEntity.DeviceID=""" + device.Replace(@"\", @"\\") + @"""";
                var target = new ManagementBaseObject("Win32_USBControllerDevice", "Dependent", dependent);
                try
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = new ManagementBaseObject(eventClassName, "TargetInstance", target) });
                }
                catch (Exception ex)
                {
                    // As with WMI's own event delivery, a failing handler does not end the process.
                    Trace.TraceError(ex.ToString());
                }
            }
        }
    }
}
