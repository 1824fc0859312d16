/*
 * Checks the database and file side through Bench: MAC normalization and uniqueness, deleting a
 * device along with its rows, CSV and tab export, retention cleanup, and settings saved and
 * loaded. Each test builds its own Bench, so no database is shared.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SensorMonitor.Models;
using SensorMonitor.Services;
using Xunit;

namespace SensorMonitor.Tests
{
    public class DataTests
    {
        [Fact]
        public void Saved_mac_is_normalized_and_the_same_mac_spelt_otherwise_is_refused()
        {
            // "AA:BB:CC:DD:EE:FF" is stored as "aabbccddeeff" with separators dropped and letters
            // lowered. The dashed spelling normalizes to the same value, so the database refuses
            // it and one device remains.
            var bench = new Bench(Bench.Device("a", "AA:BB:CC:DD:EE:FF"));
            Assert.Equal("aabbccddeeff", Assert.Single(bench.Db.GetDevices()).Mac);
            Assert.Throws<SQLiteException>(() => bench.Db.SaveDevice(Bench.Device("b", "aa-bb-cc-dd-ee-ff")));
            Assert.Single(bench.Db.GetDevices());
        }

        [Fact]
        public void Deleting_a_device_removes_its_readings_thresholds_alarms_and_events_and_leaves_another_devices()
        {
            // Each device gets a default threshold and one reading at 99, which leaves exactly one
            // row per device in each table checked below.
            var bench = new Bench(Bench.Device("gone", "AA:BB:CC:00:00:01"), Bench.Device("kept", "AA:BB:CC:00:00:02"));
            foreach (var d in bench.Devices.ToList())
            {
                bench.Db.SaveThreshold(new AlarmThreshold { DeviceId = d.Id });
                Assert.True(bench.Processor.Process(Bench.Reading(d.Mac, 99), AccessProtocol.TCP, "peer"));
            }
            long gone = bench["gone"].Id, kept = bench["kept"].Id;

            bench.Db.DeleteDevice(gone);

            using var c = bench.Db.Open();
            // The table names come from this fixed list and only the Id is a parameter. The
            // deleted device must have 0 rows in every table and the kept device 1.
            foreach (var table in new[] { "Telemetry", "AlarmThreshold", "AlarmRecord", "DeviceEvent" })
                foreach (var (id, rows) in new[] { (gone, 0L), (kept, 1L) })
                {
                    using var cmd = new SQLiteCommand($"SELECT COUNT(*) FROM {table} WHERE DeviceId=@Id", c);
                    cmd.Parameters.AddWithValue("@Id", id);
                    Assert.Equal(rows, Convert.ToInt64(cmd.ExecuteScalar()));
                }
            Assert.Equal("kept", Assert.Single(bench.Db.GetDevices()).Name);
        }

        [Fact]
        public void Export_writes_the_queried_rows_as_csv_or_tab_separated_text()
        {
            // The comma in the name makes the CSV writer quote it, while the tab-separated output
            // leaves it bare.
            var bench = new Bench(Bench.Device("Lab, north", "AA:BB:CC:00:00:01"));
            bench.Processor.Process(Bench.Reading("AA:BB:CC:00:00:01", 21.456, pressure: null), AccessProtocol.TCP, "peer");
            var rows = bench.Db.QueryTelemetry(bench["Lab, north"].Id, DateTime.Today, DateTime.Today.AddDays(1));
            string csv = Path.Combine(bench.Settings.DataDirectory, "out.csv"), txt = Path.ChangeExtension(csv, ".txt");

            // Export returns the number of rows written. Temperature 21.456 is written as 21.46,
            // the null pressure as an empty field and altitude 45.0 as 45.
            Assert.Equal(1, new CsvExportService().Export(csv, rows, false));
            var lines = File.ReadAllLines(csv);
            Assert.Equal("设备,MAC地址,接收时间,温度(℃),湿度(%RH),气压(hPa),高度(m)", lines[0]);
            Assert.Equal($"\"Lab, north\",aabbcc000001,{rows[0].ReceivedAt:yyyy-MM-dd HH:mm:ss},21.46,40.2,,45", lines[1]);
            // Two lines: the header and the single reading.
            Assert.Equal(2, lines.Length);

            Assert.Equal(1, new CsvExportService().Export(txt, rows, true));
            Assert.Equal($"Lab, north\taabbcc000001\t{rows[0].ReceivedAt:yyyy-MM-dd HH:mm:ss}\t21.46\t40.2\t\t45", File.ReadAllLines(txt)[1]);
        }

        [Fact]
        public void Cleanup_removes_rows_older_than_the_retention_days_and_keeps_newer_rows_and_devices()
        {
            var bench = new Bench(Bench.Device("lab", "AA:BB:CC:00:00:01"));
            // RetentionDays is set after the Bench is built, so Cleanup must read the shared
            // Settings object when it runs.
            bench.Settings.RetentionDays = 7;
            long id = bench["lab"].Id;
            // One row of each kind is placed 8 days back and one 6 days back. With 7 retention
            // days only the 6-day rows should survive Cleanup.
            foreach (var at in new[] { DateTime.Now.AddDays(-8), DateTime.Now.AddDays(-6) })
            {
                bench.Db.InsertTelemetry(new Telemetry { DeviceId = id, ReceivedAt = at, Temperature = 20 });
                bench.Db.InsertAlarm(new AlarmRecord { DeviceId = id, AlarmType = "温度过高", StartedAt = at });
                bench.Db.InsertEvent(new DeviceEvent { DeviceId = id, EventType = "Online", OccurredAt = at });
            }

            bench.Db.Cleanup();

            var cutoff = DateTime.Now.AddDays(-7);
            Assert.True(Assert.Single(bench.Db.QueryTelemetry(id, DateTime.Today.AddYears(-1), DateTime.Now)).ReceivedAt > cutoff);
            Assert.True(Assert.Single(bench.Db.GetAlarms(DateTime.Today.AddYears(-1), DateTime.Now)).StartedAt > cutoff);
            Assert.True(Assert.Single(bench.Db.GetEvents()).OccurredAt > cutoff);
            // Cleanup removes old rows but not the device itself.
            Assert.Single(bench.Db.GetDevices());
        }

        [Fact]
        public void Saved_settings_load_back()
        {
            var home = Path.Combine(Path.GetTempPath(), "sensor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // XDG_DATA_HOME points the settings file at a fresh temporary folder; the variable
            // stays set for the rest of the process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            var saved = new AppSettings { MqttHost = "broker.test", MqttPort = 8883, MqttUsername = "user", EncryptedMqttPassword = "c2VjcmV0", MqttTls = true, MqttAutoReconnect = false, TcpListenPort = 9100, TcpServerEnabled = false, DataDirectory = Path.Combine(home, "data"), RetentionDays = 12, MinimumFreeSpaceMb = 64 };

            new SettingsService().Save(saved);

            Assert.True(File.Exists(Path.Combine(home, "STSensorManager", "settings.json")));
            var loaded = new SettingsService().Load();
            // Serializing both objects to JSON compares every property in one assertion.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(saved), Newtonsoft.Json.JsonConvert.SerializeObject(loaded));
        }
    }
}
