using System;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// A device removed, sent from the service to the client processes
    /// </summary>
    [Serializable]
    public class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(int clientId, string deviceId)
        {
            ClientId = clientId;
            DeviceId = deviceId;
        }

        public int ClientId { get; private set; }

        public string DeviceId { get; private set; }
    }
}
