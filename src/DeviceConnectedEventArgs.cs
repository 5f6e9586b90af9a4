/*
 * Carries one connected phone's ids, type designator and support type from the service to a client
 * process. Being Serializable, remoting copies it by value across processes, and the private
 * setters leave it unchanged after construction.
 */
using System;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// A device connected, sent from the service to the client processes
    /// </summary>
    [Serializable]
    public class DeviceConnectedEventArgs : EventArgs
    {
        public DeviceConnectedEventArgs(int clientId, string vendorId, string phoneId, string typeDesignator, int supportType)
        {
            ClientId = clientId;
            VendorId = vendorId;
            PhoneId = phoneId;
            TypeDesignator = typeDesignator;
            SupportType = supportType;
        }

        public int ClientId { get; private set; }

        public string VendorId { get; private set; }

        public string PhoneId { get; private set; }

        public string TypeDesignator { get; private set; }

        public int SupportType { get; private set; }
    }
}
