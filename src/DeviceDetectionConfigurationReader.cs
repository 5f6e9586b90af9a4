/*
 * Loads device detection configurations from XML files in a configuration folder under
 * Service.CommonFilesFolder, which is found on first use. The lookup by type designator reads the
 * first TypeDesignator element of each file, takes vid and pid from the matching file's name, and
 * then reloads that configuration through the vid and pid lookup with a generated device id. The
 * vid and pid lookup opens the file CFG_vid_pid.xml directly and reads four elements in turn. Both
 * lookups return null when no file matches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;


namespace Nokia.ApplicationService.Services
{
    internal class DeviceDetectionConfigurationReader
    {
        private DeviceDetectionConfigurationReader()
        {
        }

        private static string configurationDirectory = string.Empty;

        public static DeviceDetectionConfiguration GetDeviceDetectionConfiguration(string typeDesignator)
        {
            // The folder is found only once. Init throws DirectoryNotFoundException when the
            // folder is missing, and the path then stays empty, so the next call tries again.
            if (string.IsNullOrEmpty(configurationDirectory))
            {
                Init();
            }

            DeviceDetectionConfiguration configuration = null;
            // Files are checked in the order Directory.GetFiles gives them, and the break makes
            // the first match win.
            foreach (string f in Directory.GetFiles(configurationDirectory))
            {
                using (var sr = new StreamReader(f))
                using (XmlReader reader = XmlReader.Create(sr))
                {
                    if (reader.ReadToFollowing("TypeDesignator"))
                    {
                        string td = reader.ReadString();
                        if (td.Equals(typeDesignator))
                        {
                            // Splitting the full path on '_' gives the vid at index 1, and the pid
                            // at index 2 with ".xml" removed, as long as the folder path holds no
                            // underscore.
                            string vid = f.Split('_')[1];
                            string pid = f.Split('_')[2].Replace(".xml", string.Empty);
                            // No hardware instance exists here, so a generated id is used, and the
                            // file is read again so that every field is filled.
                            configuration = GetDeviceDetectionConfiguration(GetRandomDeviceId(), vid, pid);
                            break;
                        }
                    }
                }
            }

            return configuration;
        }

        public static DeviceDetectionConfiguration GetDeviceDetectionConfiguration(string deviceId, string vid, string pid)
        {
            if (string.IsNullOrEmpty(configurationDirectory))
            {
                Init();
            }

            DeviceDetectionConfiguration configuration = null;
            // For example, vid "AAAA" and pid "BBBB" give CFG_AAAA_BBBB.xml in the configuration
            // folder.
            string cfgFile = Path.Combine(configurationDirectory, string.Format(CultureInfo.InvariantCulture, @"CFG_{0}_{1}.xml", vid, pid));
            if (File.Exists(cfgFile))
            {
                string typeDesignator = string.Empty;
                string supportModulePath = string.Empty;
                string supportModuleId = string.Empty;
                SupportType supportType = SupportType.Unknown;
                using (var sr = new StreamReader(cfgFile))
                using (XmlReader reader = XmlReader.Create(sr))
                {
                    // ReadToFollowing only moves forward, so the elements must appear in this
                    // order. An element that is not found keeps its default.
                    if (reader.ReadToFollowing("TypeDesignator"))
                    {
                        typeDesignator = reader.ReadString();
                    }
                    if (reader.ReadToFollowing("SupportType"))
                    {
                        // int.Parse throws a FormatException when the text is not a number.
                        supportType = (SupportType)int.Parse(reader.ReadString(), NumberStyles.Number, CultureInfo.InvariantCulture);
                    }

                    if (reader.ReadToFollowing("SupportModuleID"))
                    {
                        supportModuleId = reader.ReadString();
                    }

                    if (reader.ReadToFollowing("SupportModule"))
                    {
                        supportModulePath = reader.ReadString();
                    }

                    // A configuration is built whenever the file exists, even if none of the
                    // elements were found.
                    configuration = new DeviceDetectionConfiguration(deviceId, vid, pid, typeDesignator, supportType, supportModuleId, supportModulePath);
                }
            }

            return configuration;
        }

        /// <summary>
        /// Initialize some necessary elements for DeviceDetecionConfigurationReader
        /// </summary>
        private static void Init()
        {
            string appConfigFolder = Path.Combine(Service.CommonFilesFolder, @"Nokia\Application Service\Config");
            if (!Directory.Exists(appConfigFolder))
            {
                throw new DirectoryNotFoundException("NAS configuration directory not found: " + appConfigFolder);
            }

            configurationDirectory = appConfigFolder;
        }

        /// <summary>
        /// The id has the form "GetRandomDeviceId.&lt;ticks&gt;.&lt;random number&gt;".
        /// </summary>
        private static string GetRandomDeviceId()
        {
            var random = new Random();
            var builder = new StringBuilder();
            builder.Append("GetRandomDeviceId.");
            builder.Append(DateTime.Now.Ticks);
            builder.Append(".");
            builder.Append(random.Next());
            return builder.ToString();
        }
    }
}
