/*
 * Runs the host and the client example as mono child processes over one device list and
 * configuration folder, then checks what each remoting client hears. The fixture starts the host
 * on port 18085 and registers this process as client 1. Only after that does it start the example
 * as client 2, and each step waits for a line of the child's output. The facts rewrite devices.txt
 * and poll until the expected notifications arrive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using Xunit;

namespace Nokia.ApplicationService.Services.Tests
{
    /// <summary>
    /// The service program as the README starts it, with this process as client 1 and the client
    /// example as client 2. Phone 00A3 is plugged in before client 1 registers.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public const string Port = "18085";

        public readonly string Folder = Phones.NewFolder();

        public readonly List<EventArgs> Heard = new List<EventArgs>();

        public readonly List<DeviceConnectedEventArgs> HeardAtRegistration;

        public readonly List<string> Service = new List<string>();

        public readonly List<string> Example = new List<string>();

        private readonly List<Process> processes = new List<Process>();

        public RunningService()
        {
            // As the client example's App.config: Mono's HttpChannel keeps a connection for every call.
            ServicePointManager.DefaultConnectionLimit = 1000;
            // Port 0 lets the system pick a free port, on which the host calls back into client
            // 1's sinks in this process.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            ChannelServices.RegisterChannel(new HttpChannel(new Hashtable { { "port", 0 } }, new BinaryClientFormatterSinkProvider(), serverProvider), false);

            Phones.Plug(Folder, "00A3 A1");
            Start(Service, "ConnectivityServiceHost.exe", Port);
            Phones.Eventually(() => Has(Service, "Connectivity Service started"));

            var client = new ConnectionNotifierClient();
            client.NotifyRaised += (sender, e) => { lock (Heard) Heard.Add(e); };
            client.NotifyRemovalRaised += (sender, e) => { lock (Heard) Heard.Add(e); };
            client.Init(1, Port);
            // Taken right after Init returns, so it holds the phones announced during
            // registration, here 00A3 A1, apart from those heard later.
            HeardAtRegistration = Phones.Of<DeviceConnectedEventArgs>(Heard);

            Start(Example, "ClientExample.exe", "2 " + Port);
            Phones.Eventually(() => Has(Example, "Registered as client 2"));
        }

        public static bool Has(List<string> output, string text)
        {
            lock (output)
            {
                return output.Any(line => line.Contains(text));
            }
        }

        public Process Start(List<string> output, string program, string arguments)
        {
            // Programs run from the test's output folder. The working folder gives them the
            // configuration files, and redirected input lets a test stop the host with an empty
            // line.
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Every child reads the list the fixture writes, so one Plug call reaches all started
            // processes.
            start.EnvironmentVariables["USB_DEVICE_LIST"] = Path.Combine(Folder, "devices.txt");
            var process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            // The client example reads its input to the end and so runs until killed; processes
            // that already exited are skipped.
            processes.Where(process => !process.HasExited).ToList().ForEach(process => process.Kill());
        }
    }

    public class ServiceProgramTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceProgramTests(RunningService service)
        {
            this.service = service;
        }

        [Fact]
        public void ServiceProgramAnswersRegisterClientRefusesDuplicateAndStopsOnInput()
        {
            var output = new List<string>();
            // A second host on 18086, so stopping it leaves the fixture's host running. It joins
            // the fixture's processes, so Dispose kills it if it is still running.
            Process program = service.Start(output, "ConnectivityServiceHost.exe", "18086");
            Phones.Eventually(() => RunningService.Has(output, "Connectivity Service started"));

            var functions = (IConnectivityService)Activator.GetObject(typeof(IConnectivityService), "http://localhost:18086/" + typeof(IConnectivityService).FullName);
            Assert.Equal(5, functions.RegisterClient(5));
            // Registering 5 again must fail here, because remoting brings the host's exception
            // back to the caller.
            Assert.ThrowsAny<Exception>(() => functions.RegisterClient(5));

            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(10000));
            // Output is read asynchronously, so the stopped line can arrive after the exit is
            // seen.
            Phones.Eventually(() => RunningService.Has(output, "Connectivity Service stopped"));
        }

        [Fact]
        public void ClientHearsPhonesPluggedBeforeAndAfterItRegistered()
        {
            Phones.Plug(service.Folder, "00A3 A1", "02A1 B1");

            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Heard).Any(e => e.PhoneId == "02A1"));
            // Anonymous types with the same property names, order and types compare by value,
            // which lets Assert.Contains match the projected fields.
            Func<DeviceConnectedEventArgs, object> fields = e => new { e.ClientId, e.VendorId, e.PhoneId, e.TypeDesignator, e.SupportType };
            // 00A3 gives RM-1 and support 1, and 02A1 gives RM-2 and support 2, from the first and
            // second configuration files.
            Assert.Contains(new { ClientId = 1, VendorId = "0421", PhoneId = "00A3", TypeDesignator = "RM-1", SupportType = 1 }, service.HeardAtRegistration.Select(fields));
            Assert.Contains(new { ClientId = 1, VendorId = "0421", PhoneId = "02A1", TypeDesignator = "RM-2", SupportType = 2 }, Phones.Of<DeviceConnectedEventArgs>(service.Heard).Select(fields));
        }

        [Fact]
        public void ClientHearsRemovalByDeviceIdAndThePhonePluggedBackIn()
        {
            Phones.Plug(service.Folder, "00A3 A1", "043E C1");
            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Heard).Any(e => e.PhoneId == "043E"));

            Phones.Plug(service.Folder, "00A3 A1");
            Phones.Eventually(() => Phones.Of<DeviceRemovedEventArgs>(service.Heard).Any(e => e.DeviceId == "C1" && e.ClientId == 1));

            Phones.Plug(service.Folder, "00A3 A1", "043E C1");
            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Heard).Count(e => e.PhoneId == "043E") == 2);
        }

        [Fact]
        public void EachClientAppHearsItsOwnNotifications()
        {
            // A2 is a second 00A3 phone; since A1 was announced at registration, the count of 2
            // below waits for A2.
            Phones.Plug(service.Folder, "00A3 A1", "00A3 A2");

            Phones.Eventually(() => RunningService.Has(service.Example, "Connected: client 2, vendor 0421, phone 00A3, type RM-1, support 1"));
            Phones.Eventually(() => Phones.Of<DeviceConnectedEventArgs>(service.Heard).Count(e => e.PhoneId == "00A3") == 2);
            // Every connection this process hears carries client id 1, so nothing meant for client
            // 2 reaches it.
            Assert.All(Phones.Of<DeviceConnectedEventArgs>(service.Heard), e => Assert.Equal(1, e.ClientId));
        }
    }
}
