using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using Nokia.ApplicationService.Services;

namespace ClientExample
{
    /// <summary>
    /// A client app: prints the phones the connectivity service announces until its input ends.
    /// Usage: ClientExample.exe &lt;client id&gt; &lt;service port&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The service calls back into this process, on a port of its own choosing.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var properties = new Hashtable { { "port", 0 } };
            ChannelServices.RegisterChannel(new HttpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);

            var client = new ConnectionNotifierClient();
            client.NotifyRaised += (sender, e) => Console.WriteLine(
                "Connected: client {0}, vendor {1}, phone {2}, type {3}, support {4}", e.ClientId, e.VendorId, e.PhoneId, e.TypeDesignator, e.SupportType);
            client.NotifyRemovalRaised += (sender, e) => Console.WriteLine("Removed: client {0}, device {1}", e.ClientId, e.DeviceId);
            client.Init(int.Parse(args[0]), args[1]);
            Console.WriteLine("Registered as client {0}", args[0]);
            Console.In.ReadToEnd();
        }
    }
}
