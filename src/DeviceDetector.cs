using System;
namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Called when the connectivity service has found a new device
    /// </summary>
    /// <param name="deviceDetectionConfiguration"></param>
    public delegate void DeviceDetected(DeviceDetectionConfiguration deviceDetectionConfiguration);

    /// <summary>
    /// Called when a device is disconnected
    /// </summary>
    /// <param name="vendorId"> </param>
    /// <param name="phoneId"> </param>
    public delegate void DeviceDisconnected(string vendorId, string phoneId);

    /// <summary>
    /// Called when a device is removed
    /// </summary>
    /// <param name="deviceId">Device index.</param>
    public delegate void DeviceRemoved(string deviceId);

    internal class DeviceDetector : IDisposable
    {
        private UsbDeviceDetector usbDeviceDetector;

        /// <summary>
        /// Init DeviceDetector class
        /// </summary>
        public DeviceDetector()
        {
            IsInitialDeviceScanDone = false;
            // The watcher starts immediately, so arrivals are reported even before the initial
            // scan.
            usbDeviceDetector = new UsbDeviceDetector();
            usbDeviceDetector.OnDeviceDetection += DeviceDetected;
            usbDeviceDetector.OnDeviceRemoved += DeviceRemoved;
            usbDeviceDetector.Start();
        }

        /// <summary>
        /// Occurs when a new device has been detected
        /// </summary>
        public event DeviceDetected OnDeviceDetected;

        /// <summary>
        /// Occurs when a device has been disconnected
        /// </summary>
        public event DeviceRemoved OnDeviceRemoved;

        internal bool IsInitialDeviceScanDone { get; private set; }

        /// <summary>
        /// Release device detection
        /// </summary>
        public void Dispose()
        {
            usbDeviceDetector.OnDeviceDetection -= DeviceDetected;
            usbDeviceDetector.OnDeviceRemoved -= DeviceRemoved;
            usbDeviceDetector.Stop();
            usbDeviceDetector.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Should only be called once from ConnectivityService.
        /// </summary>
        internal void InitialDeviceScan()
        {
            // Devices found here raise OnDeviceDetected one by one through the same path as live
            // arrivals.
            usbDeviceDetector.FindAttachedDevices();
            // This flag is set only after the scan, so an exception during it leaves the scan to
            // be retried on the next registration.
            IsInitialDeviceScanDone = true;
        }

        private void DeviceDetected(DeviceDetectionConfiguration deviceDetectionConfiguration)
        {
            // A null check on the event, so events with no subscribers are dropped.
            if (OnDeviceDetected != null)
            {
                OnDeviceDetected(deviceDetectionConfiguration);
            }
        }

        private void DeviceRemoved(string deviceId)
        {
            if (OnDeviceRemoved != null)
            {
                OnDeviceRemoved(deviceId);
            }
        }
    }
}
