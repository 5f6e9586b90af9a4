using System;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Receives the service's events in the client process
    /// </summary>
    public abstract class NotifyCallbackSink : MarshalByRefObject
    {
        /// <summary>
        /// Attached to <see cref="IConnectionNotifier.Notify"/>
        /// </summary>
        public void NotifyCallback(object sender, EventArgs e)
        {
            OnNotifyCallback(sender, (DeviceConnectedEventArgs)e);
        }

        /// <summary>
        /// Attached to <see cref="IConnectionNotifier.NotifyRemoval"/>
        /// </summary>
        public void NotifyRemovalCallback(object sender, EventArgs e)
        {
            OnNotifyRemoval(sender, (DeviceRemovedEventArgs)e);
        }

        /// <summary>
        /// The sink lives as long as the client process, so the service can always call back.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected abstract void OnNotifyCallback(object sender, DeviceConnectedEventArgs e);

        protected abstract void OnNotifyRemoval(object sender, DeviceRemovedEventArgs e);
    }
}
