/*
 * Tests ConnectivityService.Instance inside the test process, using a folder from Phones.NewFolder
 * that holds both the configuration files and the USB device list. The shared fixture records what
 * the service's own detection event and a ConnectionNotifier raise. The facts plug and unplug
 * phones by rewriting that list, then poll with Phones.Eventually for the expected events. Test
 * mode and the configuration folder run through FreshDomain instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Nokia.ApplicationService.Services.Tests
{
    /// <summary>
    /// ConnectivityService.Instance in this process, with client 9 registered in process after its
    /// handlers. Phone 00A3 is plugged in before the registration runs the initial scan.
    /// </summary>
    public sealed class ServiceInProcess : IDisposable
    {
        /// <summary>
        /// The folder holds CFG_0421_00A3.xml, CFG_0421_02A1.xml and CFG_0421_043E.xml, numbered 1
        /// to 3 for type RM-n, support type and support module.
        /// </summary>
        public readonly string Folder = Phones.NewFolder();

        /// <summary>
        /// Events arrive on threads other than the test's, so each list is locked when written here
        /// and when read through Phones.Of.
        /// </summary>
        public readonly List<EventArgs> Detected = new List<EventArgs>();

        public readonly List<EventArgs> Notified = new List<EventArgs>();

        public ServiceInProcess()
        {
            Environment.CurrentDirectory = Folder;
            // The device file is process-wide, so FreshDomain sees it too; Plug turns 00A3 P1 into
            // the line USB\VID_0421&PID_00A3\P1.
            Environment.SetEnvironmentVariable("USB_DEVICE_LIST", Path.Combine(Folder, "devices.txt"));
            Phones.Plug(Folder, "00A3 P1");

            ConnectivityService.Instance.OnDeviceDetectedEvent += (sender, e) => { lock (Detected) Detected.Add(e); };
            var notifier = new ConnectionNotifier();
            notifier.Notify += (sender, e) => { lock (Notified) Notified.Add(e); };
            notifier.NotifyRemoval += (sender, e) => { lock (Notified) Notified.Add(e); };
            ConnectivityService.Instance.RegisterClient(9);
        }

        public void Dispose()
        {
            ConnectivityService.Instance.Dispose();
        }
    }

    public class ConnectivityServiceTests : IClassFixture<ServiceInProcess>
    {
        private readonly ServiceInProcess service;

        public ConnectivityServiceTests(ServiceInProcess service)
        {
            this.service = service;
        }

        private static IEnumerable<DeviceDetectionConfiguration> Known
        {
            get { return ConnectivityService.Instance.DeviceConfigurations.ToList(); }
        }

        [Fact]
        public void InitialScanRaisesOnDeviceDetectedEventAndListsThePhone()
        {
            // The phone from the initial scan is expected with client id 1, not 9, and with RM-1
            // and support 1 from the first configuration file.
            DeviceConnectedEventArgs detected = Phones.Of<DeviceConnectedEventArgs>(service.Detected).First(e => e.PhoneId == "00A3");
            Assert.Equal(new object[] { 1, "0421", "RM-1", 1 }, new object[] { detected.ClientId, detected.VendorId, detected.TypeDesignator, detected.SupportType });
            Assert.Contains(Known, known => known.DeviceId == "P1" && known.PId == "00A3");
        }

        [Fact]
        public void RemovedPhoneLeavesDeviceConfigurationsAndIsAnnouncedAgain()
        {
            // Plug rewrites the whole list, so 00A3 P1 is repeated to keep it plugged and only
            // 02A1 Q1 is new.
            Phones.Plug(service.Folder, "00A3 P1", "02A1 Q1");
            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Notified).Count(e => e.PhoneId == "02A1") == 1);
            Assert.Contains(Known, known => known.DeviceId == "Q1");

            Phones.Plug(service.Folder, "00A3 P1");
            Phones.Eventually(() => Phones.Of<DeviceRemovedEventArgs>(service.Notified).Any(e => e.DeviceId == "Q1" && e.ClientId == 9));
            Assert.DoesNotContain(Known, known => known.DeviceId == "Q1");

            Phones.Plug(service.Folder, "00A3 P1", "02A1 Q1");
            // A count of 2 shows that a phone removed and plugged back is announced again, not
            // taken as already known.
            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Notified).Count(e => e.PhoneId == "02A1") == 2);
            Assert.Contains(Known, known => known.DeviceId == "Q1");
        }

        [Fact]
        public void ForceProductLoadsAndAnnouncesATypeDesignatorOnce()
        {
            // RM-3 is the type in CFG_0421_043E.xml. The repeated call must add nothing, and
            // RM-404 has no file, so it must neither appear nor raise an event.
            ConnectivityService.Instance.ForceProduct("RM-3");
            ConnectivityService.Instance.ForceProduct("RM-3");
            ConnectivityService.Instance.ForceProduct("RM-404");

            Assert.Single(Known, known => known.TypeDesignator == "RM-3" && known.PId == "043E");
            Assert.DoesNotContain(Known, known => known.TypeDesignator == "RM-404");
            Assert.Single(Phones.Of<DeviceConnectedEventArgs>(service.Detected), e => e.TypeDesignator == "RM-3");
            Assert.Single(Phones.Of<DeviceConnectedEventArgs>(service.Notified), e => e.TypeDesignator == "RM-3" && e.ClientId == 9);
        }

        [Theory]
        [InlineData(false, null, "")]
        [InlineData(true, "data.txt", "00A3 02A1")]
        [InlineData(true, "data2.txt", "043E")]
        [InlineData(true, null, "02A1")]
        public void TestModePreloadsTheSimulatedPhonesThatTheDataFilePicks(bool testing, string dataFile, string expected)
        {
            string data = Path.Combine(service.Folder, dataFile ?? "no-data.txt");
            File.WriteAllText(data, string.Empty);
            string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // A new folder per case keeps Mono's registry writes out of the real store and drops
            // the Testing value an earlier case set.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Phones.NewFolder());
            try
            {
                // Expected are product ids: none outside test mode; 00A3 and 02A1 with data.txt;
                // 043E with data2.txt; 02A1 when neither exists. The files are empty, so only
                // their names count.
                Assert.Equal(expected, FreshDomain.Create().TestModeDevices(testing));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
                File.Delete(data);
            }
        }

        [Fact]
        public void ConfigurationIsReadFieldByFieldAndNeedsItsFolder()
        {
            DeviceDetectionConfiguration read = DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("P1", "0421", "02A1");
            Assert.Equal(
                new object[] { "P1", "0421", "02A1", "RM-2", SupportType.Papi, "2", "Support2.dll" },
                new object[] { read.DeviceId, read.VId, read.PId, read.TypeDesignator, read.SupportType, read.SupportModuleId, read.SupportModule });
            Assert.Null(DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("P1", "0421", "FFFF"));

            // The temp folder has no Nokia\Application Service\Config. The finally restores the
            // working folder that the fixture's service depends on.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                Assert.Throws<DirectoryNotFoundException>(() => FreshDomain.Create().ReadConfiguration());
            }
            finally
            {
                Environment.CurrentDirectory = service.Folder;
            }
        }
    }

    /// <summary>
    /// An application domain of its own, for the parts that the service resolves once a process.
    /// </summary>
    public class FreshDomain : MarshalByRefObject
    {
        public static FreshDomain Create()
        {
            AppDomain domain = AppDomain.CreateDomain(Guid.NewGuid().ToString(), null, AppDomain.CurrentDomain.SetupInformation);
            // As a MarshalByRefObject it comes back as a proxy, so each call runs in the new
            // domain with its own ConnectivityService.Instance.
            return (FreshDomain)domain.CreateInstanceAndUnwrap(typeof(FreshDomain).Assembly.FullName, typeof(FreshDomain).FullName);
        }

        public string TestModeDevices(bool testing)
        {
            if (testing)
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Nokia\Application Service\Omsi\PstForBetelgeuze").SetValue("Testing", 1);
            }

            string devices = string.Join(" ", ConnectivityService.Instance.DeviceConfigurations.Select(known => known.PId));
            ConnectivityService.Instance.Dispose();
            return devices;
        }

        public void ReadConfiguration()
        {
            DeviceDetectionConfigurationReader.GetDeviceDetectionConfiguration("P1", "0421", "00A3");
        }
    }
}
