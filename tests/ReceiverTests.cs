/*
 * Runs the receivers over loopback. TcpServerService gets raw byte streams, including readings
 * split, joined and sent from several clients at once, and MqttReceiverService works against an
 * in-process MQTTnet broker. Each test starts its service, polls the database through
 * Bench.WaitFor and stops the service at the end.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using SensorMonitor.Models;
using SensorMonitor.Services;
using Xunit;

namespace SensorMonitor.Tests
{
    public class ReceiverTests
    {
        [Fact]
        public async Task Tcp_readings_split_or_joined_are_each_stored_once_and_bring_the_device_online()
        {
            var bench = new Bench(Bench.Device("tcp", "AA:BB:CC:00:00:01"));
            var tcp = new TcpServerService(bench.Settings, bench.Processor);
            // WaitAsync fails the test if the server has not started within 5 seconds.
            await tcp.StartAsync().WaitAsync(TimeSpan.FromSeconds(5));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", bench.Settings.TcpListenPort);
                var stream = client.GetStream();
                var third = Bench.Reading("AA:BB:CC:00:00:01", 23);
                // Three writes are sent: two readings joined in one, then the third cut at
                // character 40 across two writes. The 200 ms pauses keep the pieces apart, so the
                // server must find the reading boundaries itself to store exactly three.
                foreach (var part in new[] { Bench.Reading("AA:BB:CC:00:00:01", 21) + Bench.Reading("AA:BB:CC:00:00:01", 22), third.Substring(0, 40), third.Substring(40) })
                { await stream.WriteAsync(Encoding.UTF8.GetBytes(part)); await Task.Delay(200); }

                Bench.WaitFor(() => bench.Db.QueryTelemetry(null, DateTime.Today, DateTime.Now.AddMinutes(1)).Count == 3);
                // Rows are sorted before comparing because the query order is not checked.
                Assert.Equal(new double?[] { 21, 22, 23 }, bench.Db.QueryTelemetry(null, DateTime.Today, DateTime.Now.AddMinutes(1)).Select(t => t.Temperature).OrderBy(t => t));
                Assert.Equal(DeviceState.Online, bench["tcp"].State);
                // The first reading brings the device Online, and later readings add no more
                // Online events.
                Assert.Single(bench.Db.GetEvents(), e => e.EventType == "Online");
            }
            finally { tcp.Stop(); }
        }

        [Fact]
        public async Task Tcp_readings_from_clients_sending_at_once_raise_each_alarm_once()
        {
            // Enough pool threads for the eight client handlers to run at once, as on a machine with more cores.
            System.Threading.ThreadPool.SetMinThreads(16, 16);
            var bench = new Bench(Bench.Device("tcp", "AA:BB:CC:00:00:01"));
            var tcp = new TcpServerService(bench.Settings, bench.Processor);
            await tcp.StartAsync();
            try
            {
                var clients = Enumerable.Range(0, 8).Select(_ => new TcpClient()).ToArray();
                foreach (var client in clients) await client.ConnectAsync("127.0.0.1", bench.Settings.TcpListenPort);
                // Sending waits until the server counts all 8 clients, so every copy of a reading
                // goes through its own connection.
                Bench.WaitFor(() => tcp.ClientCount == 8);
                // Odd rounds send 99 and even rounds send 20, with all 8 clients writing the same
                // bytes at once. Each round waits for 8 × round rows, for example 16 after round
                // 2.
                for (int round = 1; round <= 6; round++)
                {
                    var reading = Encoding.UTF8.GetBytes(Bench.Reading("AA:BB:CC:00:00:01", round % 2 == 1 ? 99 : 20));
                    await Task.WhenAll(clients.Select(c => c.GetStream().WriteAsync(reading).AsTask()));
                    Bench.WaitFor(() => bench.Db.QueryTelemetry(null, DateTime.Today, DateTime.Now.AddMinutes(1)).Count == 8 * round);
                }
                Assert.Single(bench.Db.GetEvents(), e => e.EventType == "Online");
                // Rounds 1, 3 and 5 each raise one alarm despite 8 simultaneous copies, and the
                // 20s in between recover them, giving 3.
                Assert.Equal(3, bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)).Count);
                foreach (var client in clients) client.Dispose();
            }
            finally { tcp.Stop(); }
        }

        [Fact]
        public async Task Mqtt_reading_without_sta_mac_is_matched_by_the_topic_mac_and_stop_disconnects()
        {
            var bench = new Bench(Bench.Device("mqtt", "AA:BB:CC:00:00:02", AccessProtocol.MQTT));
            bench.Settings.MqttHost = "127.0.0.1"; bench.Settings.MqttPort = Bench.FreePort();
            // The broker listens on a free port on the loopback host set in Settings.
            using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(bench.Settings.MqttPort).Build());
            // The first topic filter the receiver subscribes to completes this task.
            var subscribed = new TaskCompletionSource<string>(); broker.ClientSubscribedTopicAsync += e => { subscribed.TrySetResult(e.TopicFilter.Topic); return Task.CompletedTask; };
            await broker.StartAsync();
            var mqtt = new MqttReceiverService(bench.Settings, new SettingsService(), bench.Processor);
            await mqtt.StartAsync();
            Assert.True(mqtt.IsConnected);
            // The receiver subscribes to a wildcard covering every device's topic.
            Assert.Equal("/public/+/subscribe", await subscribed.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // The payload's staMac is empty, so only "aabbcc000002" in the topic can match the
            // MQTT device.
            await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic("/public/aabbcc000002/subscribe").WithPayload(Bench.Reading("", 24.5)).Build()));
            Bench.WaitFor(() => bench.Db.QueryTelemetry(bench["mqtt"].Id, DateTime.Today, DateTime.Now.AddMinutes(1)).Count == 1);

            // Stopping must drop the connection; the broker is stopped afterwards and disposed by
            // the using statement.
            await mqtt.StopAsync();
            Assert.False(mqtt.IsConnected);
            await broker.StopAsync();
        }
    }
}
