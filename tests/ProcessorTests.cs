/*
 * Drives TelemetryProcessor directly with JSON from Bench.Reading. The tests cover threshold
 * alarms with hysteresis, offline detection and recovery, readings that must be refused, and alarm
 * records deleted while active. Results are read back from the database and from the device
 * objects that the processor updates.
 */
using System;
using System.Linq;
using SensorMonitor.Models;
using Xunit;

namespace SensorMonitor.Tests
{
    public class ProcessorTests
    {
        /// <summary>
        /// The colon form is sent as staMac, and the processor matches it to the stored normalized
        /// MAC.
        /// </summary>
        const string Mac = "AA:BB:CC:00:00:01";

        [Fact]
        public void Threshold_alarm_is_raised_once_held_inside_the_hysteresis_band_and_recovered_past_it()
        {
            var bench = new Bench(Bench.Device("lab", Mac));
            var device = bench["lab"];
            // The band is 10 to 30 with hysteresis 2, so a high alarm clears at 28 and a low alarm
            // at 12.
            bench.Db.SaveThreshold(new AlarmThreshold { DeviceId = device.Id, Temperature = new MetricThreshold { Lower = 10, Upper = 30, Hysteresis = 2 } });
            // The window runs from midnight to a minute ahead, so rows stamped now fall inside it.
            AlarmRecord[] Alarms() => bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)).ToArray();

            // 31 exceeds Upper 30 and raises the high alarm, 温度过高. The following 35 adds no second
            // row, and TriggerValue stays 31.
            Assert.True(bench.Processor.Process(Bench.Reading(Mac, 31), AccessProtocol.TCP, "peer"));
            bench.Processor.Process(Bench.Reading(Mac, 35), AccessProtocol.TCP, "peer");
            var alarm = Assert.Single(Alarms());
            Assert.Equal(("温度过高", AlarmState.Active, 31.0), (alarm.AlarmType, alarm.State, alarm.TriggerValue.Value));
            Assert.True(device.HasActiveAlarm);

            // 29 is below Upper but above 30 − 2 = 28, so the alarm stays active.
            bench.Processor.Process(Bench.Reading(Mac, 29), AccessProtocol.TCP, "peer");
            Assert.Equal(AlarmState.Active, Assert.Single(Alarms()).State);

            // 28 reaches Upper minus Hysteresis, so the same row turns Recovered with RecoveredAt
            // set.
            bench.Processor.Process(Bench.Reading(Mac, 28), AccessProtocol.TCP, "peer");
            alarm = Assert.Single(Alarms());
            Assert.Equal(AlarmState.Recovered, alarm.State);
            Assert.NotNull(alarm.RecoveredAt);
            Assert.False(device.HasActiveAlarm);

            // 9 falls below Lower 10 and raises the low alarm, 温度过低. 11 is still under 10 + 2 =
            // 12, so that alarm stays active.
            bench.Processor.Process(Bench.Reading(Mac, 9), AccessProtocol.TCP, "peer");
            bench.Processor.Process(Bench.Reading(Mac, 11), AccessProtocol.TCP, "peer");
            Assert.Equal(AlarmState.Active, Alarms().Single(a => a.AlarmType == "温度过低").State);
        }

        [Fact]
        public void Silent_device_goes_offline_with_an_alarm_unless_its_receiver_is_down_and_its_next_reading_recovers_it()
        {
            var bench = new Bench(Bench.Device("tcp", Mac), Bench.Device("mqtt", "AA:BB:CC:00:00:02", AccessProtocol.MQTT));
            // Both devices report every 5 s and were last heard 11 s ago, which counts as silent.
            foreach (var d in bench.Devices) { d.State = DeviceState.Online; d.ReportIntervalSeconds = 5; d.LastReceivedAt = DateTime.Now.AddSeconds(-11); }

            // With the MQTT link down, only the TCP device is judged offline. It gets one Offline
            // event and one active 设备离线 alarm, and the MQTT device keeps Online.
            bench.Processor.CheckOffline(mqttConnected: false, tcpServerRunning: true);
            Assert.Equal(DeviceState.Offline, bench["tcp"].State);
            Assert.Equal(DeviceState.Online, bench["mqtt"].State);
            Assert.Single(bench.Db.GetEvents(), e => e.EventType == "Offline");
            var offline = Assert.Single(bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)));
            Assert.Equal(("设备离线", AlarmState.Active), (offline.AlarmType, offline.State));
            Assert.True(bench["tcp"].HasActiveAlarm);

            // The next reading brings the device back Online, adds one Online event and recovers
            // the offline alarm in place.
            Assert.True(bench.Processor.Process(Bench.Reading(Mac, 20), AccessProtocol.TCP, "peer"));
            Assert.Equal(DeviceState.Online, bench["tcp"].State);
            Assert.Single(bench.Db.GetEvents(), e => e.EventType == "Online");
            Assert.Equal(AlarmState.Recovered, Assert.Single(bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1))).State);
            Assert.False(bench["tcp"].HasActiveAlarm);
        }

        [Theory]
        [InlineData("{not json", AccessProtocol.TCP)]
        [InlineData("code", AccessProtocol.TCP)]
        [InlineData("unknown", AccessProtocol.TCP)]
        [InlineData("disabled", AccessProtocol.TCP)]
        [InlineData("other protocol", AccessProtocol.MQTT)]
        public void Refused_reading_returns_false_and_stores_nothing(string reading, AccessProtocol protocol)
        {
            // The disabled device is built directly so that Enabled can be set to false.
            var bench = new Bench(Bench.Device("lab", Mac), new Device { Name = "off", Mac = "AA:BB:CC:00:00:03", Enabled = false });
            // Each case maps to a JSON that must be refused: malformed text, code 500 instead of
            // 200, a MAC no device has, a disabled device, and a TCP device's reading arriving
            // over MQTT.
            string json = reading switch
            {
                "code" => Bench.Reading(Mac, 20, code: 500),
                "unknown" => Bench.Reading("AA:BB:CC:00:00:09", 20),
                "disabled" => Bench.Reading("AA:BB:CC:00:00:03", 20),
                "other protocol" => Bench.Reading(Mac, 20),
                _ => reading
            };
            Assert.False(bench.Processor.Process(json, protocol, "/public/x/subscribe"));
            // A null device id queries every device, so nothing may be stored for any of them.
            Assert.Empty(bench.Db.QueryTelemetry(null, DateTime.Today, DateTime.Now.AddMinutes(1)));
            Assert.Empty(bench.Db.GetEvents());
        }

        [Fact]
        public void Deleted_alarm_records_are_gone_and_the_next_reading_past_the_limit_raises_a_new_one()
        {
            var bench = new Bench(Bench.Device("lab", Mac));
            // No threshold is saved, yet 70 still raises a high temperature alarm.
            bench.Processor.Process(Bench.Reading(Mac, 70), AccessProtocol.TCP, "peer");
            var alarm = Assert.Single(bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)));

            // The processor is told to forget the ids as well as the rows being deleted. After
            // both steps, 71 raises a new active alarm.
            bench.Processor.ForgetAlarmRecords(new[] { alarm.Id });
            bench.Db.DeleteAlarms(new[] { alarm.Id });
            Assert.Empty(bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)));
            Assert.False(bench["lab"].HasActiveAlarm);

            bench.Processor.Process(Bench.Reading(Mac, 71), AccessProtocol.TCP, "peer");
            var again = Assert.Single(bench.Db.GetAlarms(DateTime.Today, DateTime.Now.AddMinutes(1)));
            Assert.Equal(("温度过高", AlarmState.Active), (again.AlarmType, again.State));
        }
    }
}
