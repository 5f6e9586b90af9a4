/*
 * Hands each service notification to the ConnectionNotifierClient that is registered in this
 * process under the event's client id.
 */
using System.Runtime.Remoting.Channels;

namespace Nokia.ApplicationService.Services
{
    public class NotifySink : NotifyCallbackSink
    {
        protected override void OnNotifyCallback(object sender, DeviceConnectedEventArgs e)
        {
            // Each sink hears every client's events, so events whose id has no client in this
            // process are dropped here.
            if (ConnectionNotifierClient.Clients.ContainsKey(e.ClientId))
            {
                ConnectionNotifierClient.Clients[e.ClientId].Notify(e.ClientId, e.VendorId, e.PhoneId, e.TypeDesignator, e.SupportType);
            }
        }

        protected override void OnNotifyRemoval(object sender, DeviceRemovedEventArgs e)
        {
            if (ConnectionNotifierClient.Clients.ContainsKey(e.ClientId))
            {
                ConnectionNotifierClient.Clients[e.ClientId].NotifyRemoval(e.ClientId, e.DeviceId);
            }
        }
    }
}
