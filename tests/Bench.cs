/*
 * Test scaffolding gives each test its own database, device list and TelemetryProcessor, along
 * with helpers to build readings, find free ports and poll for results. Tests build a Bench with
 * their devices, then drive Processor or a receiver and check Db.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SensorMonitor.Models;
using SensorMonitor.Services;
using Xunit;

namespace SensorMonitor.Tests
{
    /// <summary>A fresh database in a temporary folder, with its device list and processor joined as RuntimeContext joins them.</summary>
    public sealed class Bench
    {
        /// <summary>
        /// The GUID folder gives each Bench its own database, and FreePort gives each one its own
        /// TCP port.
        /// </summary>
        public AppSettings Settings { get; } = new AppSettings { DataDirectory = Path.Combine(Path.GetTempPath(), "sensor-tests", Guid.NewGuid().ToString("N")), TcpListenPort = FreePort() };
        public DatabaseService Db { get; }
        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();
        public TelemetryProcessor Processor { get; private set; }

        /// <summary>
        /// Devices are saved and then read back, so the collection holds the stored rows with their
        /// Ids and normalized MACs.
        /// </summary>
        public Bench(params Device[] devices)
        {
            Db = new DatabaseService(Settings); Db.Initialize();
            foreach (var d in devices) Db.SaveDevice(d);
            foreach (var d in Db.GetDevices()) Devices.Add(d);
            // The processor gets this same collection, and tests read its state changes, such as
            // State and HasActiveAlarm, from these objects.
            Processor = new TelemetryProcessor(Db, Devices);
        }

        /// <summary>
        /// Single throws if no device or more than one device has the name.
        /// </summary>
        public Device this[string name] => Devices.Single(d => d.Name == name);

        public static Device Device(string name, string mac, AccessProtocol protocol = AccessProtocol.TCP) => new Device { Name = name, Mac = mac, Protocol = protocol };

        /// <summary>
        /// Numbers are written with the invariant culture, so 21.456 never becomes 21,456. A null
        /// pressure writes a JSON null. Humidity 40.2 and altitude 45.0 are fixed values that the
        /// export test expects.
        /// </summary>
        public static string Reading(string staMac, double temperature, int code = 200, double? pressure = 1008.3) =>
            $"{{\"code\":{code},\"type\":\"ST100TH-W\",\"data\":{{\"temperature\":{temperature.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"humidity\":40.2,\"pressure\":{(pressure.HasValue ? pressure.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null")},\"altitude\":45.0}}," +
            $"\"sys\":{{\"staMac\":\"{staMac}\",\"ethMac\":\"\",\"version\":\"1.2.0\"}},\"net\":{{\"connectionMethod\":\"WiFi\",\"ip\":\"192.0.2.10\"}},\"set\":{{\"tcpIntervalTime\":5,\"mqttIntervalTime\":5}}}}";

        /// <summary>
        /// Binding port 0 makes the system choose a free port, which is read and then released.
        /// </summary>
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, then asserts once more, so a timeout fails the
        /// test instead of returning quietly.
        /// </summary>
        public static void WaitFor(Func<bool> condition) { var until = DateTime.Now.AddSeconds(10); while (!condition() && DateTime.Now < until) Thread.Sleep(50); Assert.True(condition()); }
    }
}
