using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Provides the notification methods for the connected and removed events
    /// </summary>
    public class ConnectionNotifier : MarshalByRefObject, IConnectionNotifier
    {
        /// <summary>
        /// Occurs when a new device is detected by <see cref="ConnectivityService"/>.
        /// </summary>
        public event EventHandler Notify
        {
            // The handlers of every client are kept in one static event.
            add { NotifyEvent += value; }
            remove { NotifyEvent -= value; }
        }

        /// <summary>
        /// Occurs when a device is removed from the system
        /// </summary>
        public event EventHandler NotifyRemoval
        {
            add { NotifyRemovalEvent += value; }
            remove { NotifyRemovalEvent -= value; }
        }

        /// <summary>
        /// Occurs when a new device is detected by <see cref="ConnectivityService"/>.
        /// </summary>
        private static event EventHandler NotifyEvent;

        /// <summary>
        /// Occurs when a device is removed from the system
        /// </summary>
        private static event EventHandler NotifyRemovalEvent;

        /// <summary>
        /// used by each client to register for events
        /// </summary>
        /// <param name="connectionId">Client's id</param>
        /// <returns>Returns the connection id.</returns>
        public int RegisterClient(int connectionId)
        {
            // Registration goes through the service singleton, which also runs the first device
            // scan if it has not been done yet.
            return ConnectivityService.Instance.RegisterClient(connectionId);
        }

        /// <summary>
        /// The handler is copied into a local first so a concurrent add cannot change it between
        /// the null check and the call.
        /// </summary>
        internal static void FireNewRemovalEvent(object sender, DeviceRemovedEventArgs e)
        {
            EventHandler handler = NotifyRemovalEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Raises the connected event with the same copy-then-check pattern as removal.
        /// </summary>
        internal static void FireNewBroadcastedMessageEvent(object sender, DeviceConnectedEventArgs e)
        {
            EventHandler handler = NotifyEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
