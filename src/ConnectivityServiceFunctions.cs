using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Contains functions from public API.
    /// </summary>
    public class ConnectivityServiceFunctions : MarshalByRefObject, IConnectivityService
    {
        /// <summary>
        /// used by each client to register for events
        /// </summary>
        /// <param name="id">Client's id</param>
        /// <returns>Returns the connection id.</returns>
        public int RegisterClient(int id)
        {
            // This remote entry point shares registration, and the first-scan trigger, with
            // ConnectionNotifier.
            return ConnectivityService.Instance.RegisterClient(id);
        }
    }
}
