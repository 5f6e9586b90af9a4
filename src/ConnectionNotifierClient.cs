using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Permissions;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Provides the notification methods for the connected and removed events
    /// </summary>
    public class ConnectionNotifierClient
    {
        /// <summary>
        /// A dictionary containing all the client's instances based on their unique connection id
        /// </summary>
        private static Dictionary<int, ConnectionNotifierClient> clients = new Dictionary<int, ConnectionNotifierClient>();

        /// <summary>
        /// Service interface.
        /// </summary>
        private IConnectionNotifier myService;

        /// <summary>
        /// Client id. Used as an index into the client dictionary
        /// </summary>
        private int id;

        /// <summary>
        /// Occurs when a new device has been detected and connected to the phone
        /// </summary>
        public event EventHandler<DeviceConnectedEventArgs> NotifyRaised;

        /// <summary>
        /// Occurs when a device is removed from the system
        /// </summary>
        public event EventHandler<DeviceRemovedEventArgs> NotifyRemovalRaised;

        /// <summary>
        /// Gets all the clients registered
        /// </summary>
        public static Dictionary<int, ConnectionNotifierClient> Clients
        {
            get { return clients; }
        }

        /// <summary>
        /// Intializes the connection client to start listening to events.
        /// </summary>
        /// <param name="connectionId">Unique connection Id for the client</param>
        /// <param name="port">The port used by the notification service</param>
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        public void Init(int connectionId, string port)
        {
            // The port has to match the one the service registered ConnectionNotifier under,
            // because the object URL is built from it.
            myService = (IConnectionNotifier)Activator.GetObject(typeof(IConnectionNotifier), "http://localhost:" + port + "/ConnectionNotifier");
            // This registers the client-side sink as a singleton under "ServerEvents". Calling
            // Init a second time in the same process tries to register it again.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(NotifySink), "ServerEvents", WellKnownObjectMode.Singleton);
            // The sink hears every notification of the service and hands on those of this
            // process's clients.
            var sink = new NotifySink();
            myService.Notify += sink.NotifyCallback;
            myService.NotifyRemoval += sink.NotifyRemovalCallback;
            // Dictionary.Add throws if this id is already registered in the process, so each
            // client instance needs its own id. The client is added before it registers, so it
            // hears of the devices the service's initial scan finds during registration.
            clients.Add(connectionId, this);
            try
            {
                // The service hands back the id it was given. A duplicate id throws on the
                // service's dictionary, and the client is taken out again.
                id = myService.RegisterClient(connectionId);
            }
            catch
            {
                clients.Remove(connectionId);
                throw;
            }
        }

        /// <summary>
        /// Function invoked when the event is raised by the service
        /// </summary>
        /// <param name="clientId"><see cref="ConnectivityServiceClient"/></param>
        /// <param name="vendorId"></param>
        /// <param name="phoneId"></param>
        /// <param name="typeDesignator"></param>
        /// <param name="supportType"></param>
        public void Notify(int clientId, string vendorId, string phoneId, string typeDesignator, int supportType)
        {
            // Nothing is raised when no handler is attached, so notifications arriving before
            // subscription are lost.
            if (NotifyRaised != null)
            {
                NotifyRaised(this, new DeviceConnectedEventArgs(clientId, vendorId, phoneId, typeDesignator, supportType));
            }
        }

        /// <summary>
        /// Function invoked when the event is raised by the service
        /// </summary>
        /// <param name="clientId"><see cref="ConnectivityServiceClient"/></param>
        /// <param name="deviceId"> </param>
        public void NotifyRemoval(int clientId, string deviceId)
        {
            if (NotifyRemovalRaised != null)
            {
                NotifyRemovalRaised(this, new DeviceRemovedEventArgs(clientId, deviceId));
            }
        }
    }
}
