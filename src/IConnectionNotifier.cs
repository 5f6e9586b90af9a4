using System;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Notification endpoint served under "ConnectionNotifier"
    /// </summary>
    public interface IConnectionNotifier
    {
        /// <summary>
        /// Occurs when a new device is detected
        /// </summary>
        event EventHandler Notify;

        /// <summary>
        /// Occurs when a device is removed from the system
        /// </summary>
        event EventHandler NotifyRemoval;

        /// <summary>
        /// used by each client to register for events
        /// </summary>
        /// <param name="connectionId">Client's id</param>
        /// <returns>Returns the connection id.</returns>
        int RegisterClient(int connectionId);
    }
}
