using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Microsoft.Win32;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Provides functionality for detecting and informing about all connected devices
    /// </summary>
    public class ConnectivityService : Service
    {
        #region Private Members

        /// <summary>
        /// singleton instance for this class
        /// </summary>
        private static ConnectivityService connectivityService;

        /// <summary>
        /// false when class is disposed, true when not
        /// </summary>
        private bool disposed;

        /// <summary>
        /// <see cref="DeviceDetector"/>
        /// </summary>
        private DeviceDetector deviceDetector;

        /// <summary>
        /// Dictionary containing all connected devices
        /// </summary>
        private Dictionary<string, DeviceDetectionConfiguration> deviceDetectionConfigurations;

        /// <summary>
        /// Used keep track for how many connections are running.
        /// </summary>
        private Dictionary<int, int> registeredClients;

        #endregion

        #region Ctors

        /// <summary>
        /// Constructor for creating new ConnectivityService instance.
        /// </summary>
        private ConnectivityService()
        {
            // This maps connection id to itself, so it acts as a set of registered ids.
            registeredClients = new Dictionary<int, int>();
            deviceDetectionConfigurations = new Dictionary<string, DeviceDetectionConfiguration>();
            deviceDetector = new DeviceDetector();
            deviceDetector.OnDeviceDetected += OnDeviceDetected;
            deviceDetector.OnDeviceRemoved += OnDeviceRemoved;

            // The test check runs last so it can add simulated devices into the dictionary created
            // above.
            TestCheck();
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when a new device is detected by <see cref="ConnectivityService"/>.
        /// </summary>
        public event EventHandler OnDeviceDetectedEvent;

        #endregion

        #region Public Members

        /// <summary>
        /// Gets a singleton instance for this class
        /// </summary>
        public static ConnectivityService Instance
        {
            // Lazy creation without a lock: two threads reaching this first at the same time could
            // each build an instance, each starting its own USB watcher.
            get { return connectivityService ?? (connectivityService = new ConnectivityService()); }
        }

        /// <summary>
        /// Gets the port used by the connectivity service
        /// </summary>
        public string Port { get; private set; }

        /// <summary>
        /// Gets a collection of all detected devices
        /// </summary>
        public Dictionary<string, DeviceDetectionConfiguration>.ValueCollection DeviceConfigurations
        {
            get { return deviceDetectionConfigurations.Values; }
        }

        /// <summary>
        /// Notify the client of a new device connected
        /// </summary>
        /// <param name="clientId"><see cref="ConnectivityServiceClient"/></param>
        /// <param name="vendorId"> </param>
        /// <param name="phoneId"> </param>
        /// <param name="typeDesignator"> </param>
        /// <param name="supportType"> </param>
        public void NotifyClient(int clientId, string vendorId, string phoneId, string typeDesignator, int supportType)
        {
            ConnectionNotifier.FireNewBroadcastedMessageEvent(this, new DeviceConnectedEventArgs(clientId, vendorId, phoneId, typeDesignator, supportType));
        }

        /// <summary>
        /// Notify the client of a device removal
        /// </summary>
        /// <param name="clientId"><see cref="ConnectivityServiceClient"/></param>
        /// <param name="deviceId"> </param>
        public void NotifyRemoval(int clientId, string deviceId)
        {
            ConnectionNotifier.FireNewRemovalEvent(this, new DeviceRemovedEventArgs(clientId, deviceId));
        }

        /// <summary>
        /// used by each client to register for events
        /// </summary>
        /// <param name="connectionId">Client's id</param>
        /// <returns>Returns the connection id.</returns>
        public int RegisterClient(int connectionId)
        {
            // Dictionary.Add throws on a duplicate id, so a second registration with the same id
            // fails.
            registeredClients.Add(connectionId, connectionId);

            // The initial scan is deferred until the first client registers, so devices already
            // plugged in are reported to that client through OnDeviceDetected.
            if (!deviceDetector.IsInitialDeviceScanDone)
            {
                deviceDetector.InitialDeviceScan();
            }

            return connectionId;
        }

        /// <summary>
        /// Enumerate and load device configuration by its type designator to <see cref="deviceDetectionConfigurations" />. 
        /// </summary>
        /// <param name="typeDesignator">Nokia type designator</param>
        public void ForceProduct(string typeDesignator)
        {
            // Matching is by TypeDesignator among loaded configurations, which prevents adding the
            // same model twice.
            if (Instance.IsConfigurationLoaded(typeDesignator))
            {
                return;
            }

            DeviceDetectionConfiguration deviceDetectionConfiguration = DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration(typeDesignator);
            // A null configuration, meaning no file matched, is ignored inside OnDeviceDetected.
            OnDeviceDetected(deviceDetectionConfiguration);
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Disposes the managed and unmanaged resources held.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources; 
        /// false to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    deviceDetector.OnDeviceDetected -= OnDeviceDetected;
                    deviceDetector.OnDeviceRemoved -= OnDeviceRemoved;
                    deviceDetector.Dispose();
                }

                disposed = true;
            }

            // The base dispose is called even when this object was already disposed.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize <see cref="ConnectivityService"/>
        /// </summary>
        /// <param name="mainService">Used to get service port</param>
        protected override void Init(IMainService mainService)
        {
            Port = mainService.ServicePort;
            
            // The object URI is the interface's full type name, so clients must use that exact
            // name.
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(ConnectivityServiceFunctions),
                typeof(IConnectivityService).ToString(),
                WellKnownObjectMode.Singleton);

            // "ConnectionNotifier" is the URI that ConnectionNotifierClient.Init appends to the
            // localhost port.
            WellKnownServiceTypeEntry connectionNotifierRemotingEntry = new WellKnownServiceTypeEntry(typeof(ConnectionNotifier), "ConnectionNotifier", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(connectionNotifierRemotingEntry);

            Trace.TraceInformation("Connectivity Service started");
        }

        /// <summary>
        /// Started by the Init method.
        /// Keeps Connectivity Service running.
        /// </summary>
        protected override void DoWork()
        {
            // This keeps the worker alive until IsRunning turns false. The 10 ms sleep bounds how
            // long shutdown takes to notice.
            do
            {
                Thread.Sleep(10);
            }
            while (IsRunning);

            Trace.TraceInformation("Connectivity Service stopped");
        }

        #endregion

        #region private methods

        private bool IsConfigurationLoaded(string typeDesignator)
        {
            foreach (DeviceDetectionConfiguration deviceConfiguration in deviceDetectionConfigurations.Values)
            {
                if (deviceConfiguration != null && deviceConfiguration.TypeDesignator.Equals(typeDesignator))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Invokes the event handler of the API callback function
        /// </summary>
        /// <param name="deviceDetectionConfiguration">Information about the detected device</param>
        private void OnDeviceDetected(DeviceDetectionConfiguration deviceDetectionConfiguration)
        {
            if (deviceDetectionConfiguration != null)
            {
                // The key is the device id, the same id that a removal reports.
                string deviceId = deviceDetectionConfiguration.DeviceId;

                if (!deviceDetectionConfigurations.ContainsKey(deviceId))
                {
                    deviceDetectionConfigurations.Add(deviceId, deviceDetectionConfiguration);
                    if (OnDeviceDetectedEvent != null)
                    {
                        // Local subscribers always receive client id 1, whatever clients are
                        // registered.
                        var args = new DeviceConnectedEventArgs(1,
                                                                deviceDetectionConfiguration.VId,
                                                                deviceDetectionConfiguration.PId,
                                                                deviceDetectionConfiguration.TypeDesignator,
                                                                (int)deviceDetectionConfiguration.SupportType);
                        OnDeviceDetectedEvent(this, args);
                    }

                    // Each registered id triggers one broadcast through ConnectionNotifier,
                    // carrying that id so the sinks can route it to the matching client.
                    foreach (int registeredClient in registeredClients.Values)
                    {
                        NotifyClient(registeredClient,
                                     deviceDetectionConfiguration.VId,
                                     deviceDetectionConfiguration.PId,
                                     deviceDetectionConfiguration.TypeDesignator,
                                     (int)deviceDetectionConfiguration.SupportType);
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the event handler of the API removal callback function
        /// </summary>
        /// <param name="deviceId">Deviceindex.</param>
        private void OnDeviceRemoved(string deviceId)
        {
            // Remove does nothing when the key is missing, yet clients are still notified.
            deviceDetectionConfigurations.Remove(deviceId);
            foreach (int registeredClient in registeredClients.Values)
            {
                NotifyRemoval(registeredClient, deviceId);
            }
        }

        private void TestCheck()
        {
            // When the testing registry value is set, configurations for specific type designators are added
            // without hardware, read through DeviceDetectionConfigurationReader and stored in
            // deviceDetectionConfigurations as if the devices had really been detected.
            RegistryKey registry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Nokia\\Application Service\\Omsi\\PstForBetelgeuze");
            // There is no test mode when the registry key is absent.
            if (registry == null)
            {
                return;
            }

            var keyObject = registry.GetValue("Testing");
            registry.Close();
            if (keyObject == null)
            {
                return;
            }

            // The file checks are relative to the current working directory. The reader returns
            // null when a configuration file is missing, and that null is stored as-is.
            if (File.Exists("data.txt"))
            {
                deviceDetectionConfigurations.Add("1234567", DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("123456", "0421", "00A3"));
                deviceDetectionConfigurations.Add("1234568", DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("123456", "0421", "02A1"));
            }
            else if (File.Exists("data2.txt"))
            {
                deviceDetectionConfigurations.Add("1234567", DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("123456", "0421", "043E"));
            }
            else
            {
                deviceDetectionConfigurations.Add("1234567", DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("123456", "0421", "02A1"));
            }
        }

        #endregion
    }
}
