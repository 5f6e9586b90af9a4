using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Runs the <see cref="ConnectivityService"/> on the port given on the command line until a line
    /// is read from the input or the input ends.
    /// </summary>
    public class Program : IMainService
    {
        public string ServicePort { get; private set; }

        public static void Main(string[] args)
        {
            var program = new Program { ServicePort = args[0] };

            // Clients hand the service delegates to their sinks, which needs the full filter level.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var properties = new Hashtable { { "port", int.Parse(program.ServicePort) } };
            ChannelServices.RegisterChannel(new HttpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);

            ConnectivityService.Instance.Start(program);
            Console.ReadLine();
            ConnectivityService.Instance.Stop();
            ConnectivityService.Instance.Dispose();
        }
    }
}
