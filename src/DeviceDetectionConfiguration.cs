using System;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// This is MarshalByRefObject, so remote callers get a proxy rather than a copy.
    /// </summary>
    public class DeviceDetectionConfiguration : MarshalByRefObject
    {
        /// <summary>
        /// DeviceId is the WMI instance index or a generated id, and the key used by
        /// ConnectivityService.
        /// </summary>
        public DeviceDetectionConfiguration(string deviceId, string vendorId, string phoneId, string typeDesignator, SupportType supportType, string supportModuleId, string supportModule)
        {
            DeviceId = deviceId;
            VId = vendorId;
            PId = phoneId;
            TypeDesignator = typeDesignator;
            SupportType = supportType;
            SupportModuleId = supportModuleId;
            SupportModule = supportModule;
        }

        /// <summary>
        /// Gets the device id
        /// </summary>
        public string DeviceId
        {
            get;
            private set;
        }

        public string TypeDesignator { get; private set; }

        public string VId { get; private set; }

        public string PId { get; private set; }

        public SupportType SupportType { get; private set; }

        public string SupportModuleId { get; private set; }

        public string SupportModule { get; private set; }
    }
}
