using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;

namespace Nokia.ApplicationService.Services
{
    public class UsbDeviceDetector : IDisposable
    {
        /// <summary>
        /// Size of vid and pid.
        /// </summary>
        private const int IdLength = 4;

        /// <summary>
        /// Used to find pair of vid, pid and index
        /// </summary>
        private const string DeviceIdSearchString = "Win32_PnPEntity.DeviceID=\"USB" + @"\\";


        /// <summary>
        /// USB device <see cref="ManagementEventWatcher"/> object reference
        /// </summary>
        private ManagementEventWatcher eventWatcher;

        /// <summary>
        /// Represents a device detected event
        /// </summary>
        public event DeviceDetected OnDeviceDetection;

        /// <summary>
        /// Represents a device removed event
        /// </summary>
        public event DeviceRemoved OnDeviceRemoved;

        /// <summary>
        /// Starts the device detection for USB devices.
        /// </summary>
        public void Start()
        {
            var observer = new ManagementOperationObserver();
            observer.Progress += ObserverProgress;
            var options = new ConnectionOptions { EnablePrivileges = true };
            var scope = new ManagementScope(@"root\CIMV2", options);
            // Every USB controller link event is polled once a second, with no filter for phones.
            var wmiQuery = new WqlEventQuery
                               {
                                   EventClassName = "__InstanceOperationEvent",
                                   WithinInterval = new TimeSpan(0, 0, 1),
                                   Condition = "TargetInstance ISA 'Win32_USBControllerDevice' "
                               };
            eventWatcher = new ManagementEventWatcher(scope, wmiQuery);
            eventWatcher.EventArrived += EventWatcherEventArrived;
            try
            {
                // If the watcher fails to start, the error is only traced, so live detection
                // silently stays off.
                eventWatcher.Start();
            }
            catch (ManagementException ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// different from [Dispose] because device change event can be made available later on.
        /// </summary>
        public void Stop()
        {
            // Stop and Dispose assume Start created the watcher.
            eventWatcher.Stop();
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            eventWatcher.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Check all currently attached devices
        /// </summary>
        public void FindAttachedDevices()
        {
            using (var searcher = new ManagementObjectSearcher(
                @"SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID like 'USB%VID%PID%'"))
            using (ManagementObjectCollection attachedDevices = searcher.Get())
            {
                foreach (ManagementObject attachedDevice in attachedDevices)
                {
                    foreach (PropertyData propertyData in attachedDevice.Properties)
                    {
                        // This assumes PNPDeviceID is the only property and is a string with VID_
                        // and PID_ present, which the LIKE filter guarantees.
                        string vidpidinfo = (string)propertyData.Value;
                        // The offset skips the 4-character "VID_" marker, so for
                        // "USB\VID_0421&PID_00A3\ABC" sVid is "0421", sPid is "00A3", and the id
                        // after the separator is "ABC".
                        int nVidIdx = vidpidinfo.IndexOf("VID_") + IdLength;
                        string sVid = vidpidinfo.Substring(nVidIdx, IdLength);
                        int nPidIdx = vidpidinfo.IndexOf("PID_") + IdLength;
                        string sPid = vidpidinfo.Substring(nPidIdx, IdLength);
                        string sDeviceId = vidpidinfo.Substring(nPidIdx + IdLength + 1);

                        DeviceDetectionConfiguration deviceDetectionConfiguration = DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration(sDeviceId, sVid, sPid);
                        if (deviceDetectionConfiguration != null && OnDeviceDetection != null)
                        {
                            OnDeviceDetection(deviceDetectionConfiguration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ObserverProgress event for USB device detection
        /// </summary>
        /// <param name="sender">Event source</param>
        /// <param name="e">Event arguments of <see cref="System.Management.ProgressEventArgs"/> type</param>
        private static void ObserverProgress(object sender, ProgressEventArgs e)
        {
        }

        /// <summary>
        /// Monitor the watch event for USB device attaching and detaching from system.
        /// </summary>
        /// <param name="sender">Object of the Event Source</param>
        /// <param name="e">Event arguments of type<see cref="EventArrivedEventArgs"/></param>
        private void EventWatcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            // This function is also used when other kind of USB device is detached. Like mouse or pen. It will check vid and pid and does not work with those device.
            ManagementBaseObject eventInformation = e.NewEvent;
            ManagementBaseObject eventTargetInstance = (ManagementBaseObject)eventInformation["TargetInstance"];
            string dependent = eventTargetInstance.Properties["Dependent"].Value.ToString();
            // IndexOf returns -1 when the prefix is absent, so the sum falls below the prefix
            // length, and that is caught on the next line.
            int startReadIndex = dependent.IndexOf(DeviceIdSearchString, StringComparison.Ordinal) + DeviceIdSearchString.Length;
            if (startReadIndex < DeviceIdSearchString.Length)
            {
                return;
            }

            int endReadIndex = dependent.IndexOf("&", startReadIndex, StringComparison.Ordinal);
            if (endReadIndex <= startReadIndex)
            {
                return;
            }

            // The text is uppercased before "VID_" is removed, so lowercase "vid_" is stripped as
            // well.
            string deviceVid = dependent.Substring(startReadIndex, endReadIndex - startReadIndex).ToUpper(CultureInfo.CurrentCulture).Replace("VID_", string.Empty);

            // The start skips past the '&'.
            startReadIndex = endReadIndex + 1;
            endReadIndex = dependent.IndexOf(@"\\", startReadIndex, StringComparison.Ordinal);
            if (endReadIndex < 0)
            {
                return;
            }

            string devicePid = dependent.Substring(startReadIndex, endReadIndex - startReadIndex).ToUpper(CultureInfo.CurrentCulture).Replace("PID_", string.Empty);

            // Skips the escaped "\\" pair before the instance index.
            startReadIndex = endReadIndex + 2;

            endReadIndex = dependent.IndexOf(@"""", startReadIndex, StringComparison.Ordinal);
            if (endReadIndex < startReadIndex)
            {
                return;
            }

            string index = dependent.Substring(startReadIndex, endReadIndex - startReadIndex);

            // Creation events are reported only when a configuration file exists for the ids,
            // while deletion is reported for any USB device.
            if (eventInformation.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                DeviceDetectionConfiguration deviceDetectionConfiguration = DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration(index, deviceVid, devicePid);
                if (deviceDetectionConfiguration != null && OnDeviceDetection != null)
                {
                    OnDeviceDetection(deviceDetectionConfiguration);
                }
            }
            else if (eventInformation.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                if (OnDeviceRemoved != null)
                {
                    OnDeviceRemoved(index);
                }
            }
        }
    }
}
