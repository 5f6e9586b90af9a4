using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nokia.ApplicationService.Services.Tests
{
    /// <summary>
    /// A working folder with the configuration folder that DeviceDetectionConfigurationReader.Init
    /// builds under Mono, and the stand-in's device list file.
    /// </summary>
    internal static class Phones
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string configuration = Path.Combine(folder, @"Nokia\Application Service\Config");
            Directory.CreateDirectory(configuration);
            foreach (var phone in new[] { "00A3", "02A1", "043E" }.Select((pid, index) => new { pid, number = index + 1 }))
            {
                File.WriteAllText(
                    Path.Combine(configuration, "CFG_0421_" + phone.pid + ".xml"),
                    "<Configuration><TypeDesignator>RM-" + phone.number + "</TypeDesignator><SupportType>" + phone.number +
                    "</SupportType><SupportModuleID>" + phone.number + "</SupportModuleID><SupportModule>Support" + phone.number + ".dll</SupportModule></Configuration>");
            }

            return folder;
        }

        /// <summary>
        /// Lists the phones, by product id and instance id, as plugged into the USB bus.
        /// </summary>
        public static void Plug(string folder, params string[] phones)
        {
            string list = Path.Combine(folder, "devices.txt");
            File.WriteAllLines(list + ".new", phones.Select(phone => @"USB\VID_0421&PID_" + phone.Replace(' ', '\\')));
            // The stand-in reads the list while it changes: it sees the old list or the new, whole.
            rename(list + ".new", list);
        }

        [DllImport("libc")]
        private static extern int rename(string oldPath, string newPath);

        public static void Eventually(Func<bool> condition)
        {
            for (int tries = 0; !condition(); tries++)
            {
                Assert.True(tries < 200, "timed out");
                Thread.Sleep(50);
            }
        }

        public static List<T> Of<T>(List<EventArgs> heard)
        {
            lock (heard)
            {
                return heard.OfType<T>().ToList();
            }
        }
    }
}
