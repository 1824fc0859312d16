/*
 * Stores devices, telemetry readings, per-device alarm thresholds, alarm records and device events
 * in one SQLite file under the configured data directory. Initialize must run first to create the
 * directory and tables. Every other method then opens its own short-lived connection through Open,
 * runs parameterised SQL and disposes it, so no connection state is shared between calls.
 * Timestamps are written as invariant-culture text by ToDb and read back by ParseDate, and that
 * text format is what lets the BETWEEN filters, ORDER BY clauses and retention cutoff follow time
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using SensorMonitor.Models;
using Newtonsoft.Json;

namespace SensorMonitor.Services
{
    public class DatabaseService
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// The file name is fixed and only its folder comes from settings, so changing
        /// DataDirectory points the service at a different, possibly empty, database.
        /// </summary>
        private string DbPath => Path.Combine(_settings.DataDirectory, "sensor-monitor.db");
        /// <summary>
        /// WAL journaling lets readers proceed while a write is in progress, and Synchronous=Normal
        /// flushes to disk less often on each insert.
        /// </summary>
        private string ConnectionString => $"Data Source={DbPath};Version=3;Journal Mode=WAL;Synchronous=Normal;";
        public DatabaseService(AppSettings settings) { _settings = settings; }
        public void Initialize()
        {
            // CreateDirectory does nothing if the folder already exists, and SQLite does not
            // create missing folders, so this must come before the first Open.
            Directory.CreateDirectory(_settings.DataDirectory);
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Every statement uses IF NOT EXISTS, so rerunning Initialize on an existing database
            // keeps its tables and rows, and a changed column list here is not applied to an
            // existing file. Only Device.Mac is UNIQUE, and DeviceId columns carry no foreign
            // keys, so child rows are not removed with their device by SQLite itself.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Device(
 Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Mac TEXT NOT NULL UNIQUE,
 Protocol INTEGER NOT NULL, Series TEXT, ModelCode TEXT, ConnectionMethod TEXT, IpAddress TEXT,
 Location TEXT, Notes TEXT, FirmwareVersion TEXT, ReportIntervalSeconds INTEGER NOT NULL DEFAULT 5,
 Enabled INTEGER NOT NULL DEFAULT 1, State INTEGER NOT NULL DEFAULT 0, LastReceivedAt TEXT);
CREATE TABLE IF NOT EXISTS Telemetry(
 Id INTEGER PRIMARY KEY AUTOINCREMENT, DeviceId INTEGER NOT NULL, ReceivedAt TEXT NOT NULL,
 Temperature REAL, Humidity REAL, Pressure REAL, Altitude REAL, RawPayload TEXT);
CREATE INDEX IF NOT EXISTS IX_Telemetry_Device_Time ON Telemetry(DeviceId, ReceivedAt);
CREATE TABLE IF NOT EXISTS AlarmThreshold(DeviceId INTEGER PRIMARY KEY, Json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS AlarmRecord(
 Id INTEGER PRIMARY KEY AUTOINCREMENT, DeviceId INTEGER NOT NULL, AlarmType TEXT NOT NULL,
 TriggerValue REAL, ThresholdValue REAL, StartedAt TEXT NOT NULL, RecoveredAt TEXT, State INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS IX_AlarmRecord_Time ON AlarmRecord(StartedAt);
CREATE TABLE IF NOT EXISTS DeviceEvent(
 Id INTEGER PRIMARY KEY AUTOINCREMENT, DeviceId INTEGER NOT NULL, EventType TEXT NOT NULL,
 OccurredAt TEXT NOT NULL, Message TEXT);
";
            // A single ExecuteNonQuery runs the whole script, statement by statement, in order.
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// The caller owns the returned open connection and must dispose it; every method here
        /// wraps it in using.
        /// </summary>
        public SQLiteConnection Open() { var c = new SQLiteConnection(ConnectionString); c.Open(); return c; }
        public List<Device> GetDevices()
        {
            var list = new List<Device>();
            // SELECT * is read by column name in ReadDevice, so column order does not matter, but
            // every name it reads must exist.
            using var c = Open(); using var cmd = new SQLiteCommand("SELECT * FROM Device ORDER BY Name", c);
            using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(ReadDevice(r)); return list;
        }
        public long SaveDevice(Device d)
        {
            // Whatever NormalizeMac returns is what gets stored and what the UNIQUE constraint
            // compares; the caller's object is changed in place.
            d.Mac = Device.NormalizeMac(d.Mac);
            using var c = Open(); using var cmd = c.CreateCommand();
            // Id 0 selects the insert, which returns last_insert_rowid(). The update just echoes
            // @Id. Either way ExecuteScalar yields the row id, which is written back to d.Id. A
            // duplicate MAC makes either statement throw a constraint error, and an update of a
            // nonexistent Id changes no rows but still returns that Id.
            cmd.CommandText = d.Id == 0 ? @"INSERT INTO Device(Name,Mac,Protocol,Series,ModelCode,ConnectionMethod,IpAddress,Location,Notes,FirmwareVersion,ReportIntervalSeconds,Enabled,State,LastReceivedAt)
VALUES(@Name,@Mac,@Protocol,@Series,@Model,@Connection,@Ip,@Location,@Notes,@Firmware,@Interval,@Enabled,@State,@Last); SELECT last_insert_rowid();"
                : @"UPDATE Device SET Name=@Name,Mac=@Mac,Protocol=@Protocol,Series=@Series,ModelCode=@Model,ConnectionMethod=@Connection,IpAddress=@Ip,
Location=@Location,Notes=@Notes,FirmwareVersion=@Firmware,ReportIntervalSeconds=@Interval,Enabled=@Enabled,State=@State,LastReceivedAt=@Last WHERE Id=@Id; SELECT @Id;";
            AddDeviceParameters(cmd, d); d.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); return d.Id;
        }
        public void DeleteDevice(long id)
        {
            using var c = Open(); using var tx = c.BeginTransaction();
            // All five deletes share one transaction. If any of them throws, the transaction is
            // disposed without Commit and nothing is removed.
            foreach (var table in new[] { "Telemetry", "AlarmThreshold", "AlarmRecord", "DeviceEvent", "Device" })
            {
                // Table names come only from the fixed array above. Device is matched on its Id,
                // and every other table on DeviceId.
                using var cmd = new SQLiteCommand($"DELETE FROM {table} WHERE {(table == "Device" ? "Id" : "DeviceId")}=@Id", c, tx);
                cmd.Parameters.AddWithValue("@Id", id); cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        public void InsertTelemetry(Telemetry t)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO Telemetry(DeviceId,ReceivedAt,Temperature,Humidity,Pressure,Altitude,RawPayload)
VALUES(@DeviceId,@Time,@T,@H,@P,@A,@Raw)";
            cmd.Parameters.AddWithValue("@DeviceId", t.DeviceId); cmd.Parameters.AddWithValue("@Time", ToDb(t.ReceivedAt));
            // Db turns a missing reading into NULL rather than 0, so absent sensor values stay
            // distinguishable from real zeros.
            cmd.Parameters.AddWithValue("@T", Db(t.Temperature)); cmd.Parameters.AddWithValue("@H", Db(t.Humidity));
            cmd.Parameters.AddWithValue("@P", Db(t.Pressure)); cmd.Parameters.AddWithValue("@A", Db(t.Altitude));
            // A null payload is stored as an empty string.
            cmd.Parameters.AddWithValue("@Raw", t.RawPayload ?? ""); cmd.ExecuteNonQuery();
        }
        public List<Telemetry> QueryTelemetry(long? deviceId, DateTime from, DateTime to, int limit = 10000)
        {
            var list = new List<Telemetry>(); using var c = Open(); using var cmd = c.CreateCommand();
            // The inner JOIN drops readings whose device row no longer exists. A null @DeviceId
            // makes the first condition true for every row, so all devices are returned. BETWEEN
            // includes both ends and compares ToDb strings. Results are newest first and cut to
            // @Limit rows.
            cmd.CommandText = @"SELECT t.*, d.Name DeviceName, d.Mac DeviceMac FROM Telemetry t JOIN Device d ON d.Id=t.DeviceId
WHERE (@DeviceId IS NULL OR t.DeviceId=@DeviceId) AND t.ReceivedAt BETWEEN @From AND @To ORDER BY t.ReceivedAt DESC LIMIT @Limit";
            cmd.Parameters.AddWithValue("@DeviceId", deviceId.HasValue ? (object)deviceId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@From", ToDb(from)); cmd.Parameters.AddWithValue("@To", ToDb(to));
            // The default of 10000 caps the rows read into memory for a wide time range.
            cmd.Parameters.AddWithValue("@Limit", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new Telemetry { Id = Convert.ToInt64(r["Id"]), DeviceId = Convert.ToInt64(r["DeviceId"]), DeviceName = Convert.ToString(r["DeviceName"]), DeviceMac = Convert.ToString(r["DeviceMac"]), ReceivedAt = ParseDate(r["ReceivedAt"]), Temperature = NullableDouble(r["Temperature"]), Humidity = NullableDouble(r["Humidity"]), Pressure = NullableDouble(r["Pressure"]), Altitude = NullableDouble(r["Altitude"]), RawPayload = Convert.ToString(r["RawPayload"]) });
            return list;
        }
        public AlarmThreshold GetThreshold(long deviceId)
        {
            using var c = Open(); using var cmd = new SQLiteCommand("SELECT Json FROM AlarmThreshold WHERE DeviceId=@Id", c); cmd.Parameters.AddWithValue("@Id", deviceId);
            // A missing row or empty JSON yields a new AlarmThreshold with only DeviceId set, so
            // callers always get an object. Stored JSON is deserialised as is, so its DeviceId
            // comes from the JSON rather than from the argument.
            var json = cmd.ExecuteScalar() as string; return string.IsNullOrEmpty(json) ? new AlarmThreshold { DeviceId = deviceId } : JsonConvert.DeserializeObject<AlarmThreshold>(json);
        }
        public void SaveThreshold(AlarmThreshold threshold)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // INSERT OR REPLACE on the DeviceId primary key makes this an upsert that keeps at
            // most one row per device, with the whole JSON replaced each time.
            cmd.CommandText = "INSERT OR REPLACE INTO AlarmThreshold(DeviceId,Json) VALUES(@Id,@Json)";
            cmd.Parameters.AddWithValue("@Id", threshold.DeviceId); cmd.Parameters.AddWithValue("@Json", JsonConvert.SerializeObject(threshold)); cmd.ExecuteNonQuery();
        }

        public List<AlarmRecord> GetAlarms(DateTime from, DateTime to)
        {
            var list = new List<AlarmRecord>(); using var c = Open(); using var cmd = c.CreateCommand();
            // Only StartedAt is filtered, so an alarm that began before from is left out even if
            // it recovered inside the range. Alarms of devices no longer present are dropped by
            // the JOIN.
            cmd.CommandText = "SELECT a.*,d.Name DeviceName FROM AlarmRecord a JOIN Device d ON d.Id=a.DeviceId WHERE StartedAt BETWEEN @From AND @To ORDER BY StartedAt DESC";
            cmd.Parameters.AddWithValue("@From", ToDb(from)); cmd.Parameters.AddWithValue("@To", ToDb(to));
            // RecoveredAt stays null for alarms that have not been recovered, and State is cast
            // straight from the stored integer.
            using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(new AlarmRecord { Id = Convert.ToInt64(r["Id"]), DeviceId = Convert.ToInt64(r["DeviceId"]), DeviceName = Convert.ToString(r["DeviceName"]), AlarmType = Convert.ToString(r["AlarmType"]), TriggerValue = NullableDouble(r["TriggerValue"]), ThresholdValue = NullableDouble(r["ThresholdValue"]), StartedAt = ParseDate(r["StartedAt"]), RecoveredAt = r["RecoveredAt"] == DBNull.Value ? (DateTime?)null : ParseDate(r["RecoveredAt"]), State = (AlarmState)Convert.ToInt32(r["State"]) });
            return list;
        }
        public long InsertAlarm(AlarmRecord a)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // RecoveredAt is left NULL here and set later by RecoverAlarm, which takes the row id
            // returned below.
            cmd.CommandText = "INSERT INTO AlarmRecord(DeviceId,AlarmType,TriggerValue,ThresholdValue,StartedAt,State) VALUES(@D,@Type,@V,@T,@At,@S);SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@D", a.DeviceId); cmd.Parameters.AddWithValue("@Type", a.AlarmType); cmd.Parameters.AddWithValue("@V", Db(a.TriggerValue)); cmd.Parameters.AddWithValue("@T", Db(a.ThresholdValue));
            cmd.Parameters.AddWithValue("@At", ToDb(a.StartedAt)); cmd.Parameters.AddWithValue("@S", (int)a.State); return Convert.ToInt64(cmd.ExecuteScalar());
        }
        public void RecoverAlarm(long id, DateTime time)
        {
            // State is always set to 1 here, and an unknown id updates nothing without raising an
            // error.
            using var c = Open(); using var cmd = new SQLiteCommand("UPDATE AlarmRecord SET State=1,RecoveredAt=@At WHERE Id=@Id", c); cmd.Parameters.AddWithValue("@At", ToDb(time)); cmd.Parameters.AddWithValue("@Id", id); cmd.ExecuteNonQuery();
        }

        public void DeleteAlarms(IEnumerable<long> ids)
        {
            // Distinct stops the same id from being deleted twice, and an empty input returns
            // before any connection is opened.
            var targetIds = ids.Distinct().ToList();
            if (targetIds.Count == 0) return;
            using var c = Open();
            using var tx = c.BeginTransaction();
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM AlarmRecord WHERE Id=@Id";
            // One command with a reused parameter runs once per id inside a single transaction, so
            // either every listed alarm is removed or, if one delete throws, none are.
            var idParameter = cmd.Parameters.Add("@Id", DbType.Int64);
            foreach (var id in targetIds)
            {
                idParameter.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        public void InsertEvent(DeviceEvent e)
        {
            using var c = Open(); using var cmd = new SQLiteCommand("INSERT INTO DeviceEvent(DeviceId,EventType,OccurredAt,Message) VALUES(@D,@T,@At,@M)", c);
            // A null message is stored as an empty string.
            cmd.Parameters.AddWithValue("@D", e.DeviceId); cmd.Parameters.AddWithValue("@T", e.EventType); cmd.Parameters.AddWithValue("@At", ToDb(e.OccurredAt)); cmd.Parameters.AddWithValue("@M", e.Message ?? ""); cmd.ExecuteNonQuery();
        }
        public List<DeviceEvent> GetEvents(int limit = 100)
        {
            // Returns the newest limit events across all devices. Events whose device no longer
            // exists are dropped by the JOIN.
            var list = new List<DeviceEvent>(); using var c = Open(); using var cmd = new SQLiteCommand("SELECT e.*,d.Name DeviceName FROM DeviceEvent e JOIN Device d ON d.Id=e.DeviceId ORDER BY OccurredAt DESC LIMIT @L", c); cmd.Parameters.AddWithValue("@L", limit);
            using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(new DeviceEvent { Id = Convert.ToInt64(r["Id"]), DeviceId = Convert.ToInt64(r["DeviceId"]), DeviceName = Convert.ToString(r["DeviceName"]), EventType = Convert.ToString(r["EventType"]), OccurredAt = ParseDate(r["OccurredAt"]), Message = Convert.ToString(r["Message"]) });
            return list;
        }
        public void Cleanup()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // One cutoff applies to all three tables: with RetentionDays 30, rows stamped more
            // than 30 days before now are deleted, and with 0 almost everything goes. Devices and
            // thresholds are never purged here.
            cmd.CommandText = "DELETE FROM Telemetry WHERE ReceivedAt < @Cutoff; DELETE FROM AlarmRecord WHERE StartedAt < @Cutoff; DELETE FROM DeviceEvent WHERE OccurredAt < @Cutoff;";
            cmd.Parameters.AddWithValue("@Cutoff", ToDb(DateTime.Now.AddDays(-_settings.RetentionDays))); cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Enabled reads true only for a stored 1. Text columns saved from null come back as empty
        /// strings.
        /// </summary>
        private static Device ReadDevice(SQLiteDataReader r) => new Device { Id = Convert.ToInt64(r["Id"]), Name = Convert.ToString(r["Name"]), Mac = Convert.ToString(r["Mac"]), Protocol = (AccessProtocol)Convert.ToInt32(r["Protocol"]), Series = Convert.ToString(r["Series"]), ModelCode = Convert.ToString(r["ModelCode"]), ConnectionMethod = Convert.ToString(r["ConnectionMethod"]), IpAddress = Convert.ToString(r["IpAddress"]), Location = Convert.ToString(r["Location"]), Notes = Convert.ToString(r["Notes"]), FirmwareVersion = Convert.ToString(r["FirmwareVersion"]), ReportIntervalSeconds = Convert.ToInt32(r["ReportIntervalSeconds"]), Enabled = Convert.ToInt32(r["Enabled"]) == 1, State = (DeviceState)Convert.ToInt32(r["State"]), LastReceivedAt = r["LastReceivedAt"] == DBNull.Value ? (DateTime?)null : ParseDate(r["LastReceivedAt"]) };
        private static void AddDeviceParameters(SQLiteCommand cmd, Device d)
        {
            cmd.Parameters.AddWithValue("@Id", d.Id); cmd.Parameters.AddWithValue("@Name", d.Name); cmd.Parameters.AddWithValue("@Mac", d.Mac); cmd.Parameters.AddWithValue("@Protocol", (int)d.Protocol);
            cmd.Parameters.AddWithValue("@Series", d.Series ?? ""); cmd.Parameters.AddWithValue("@Model", d.ModelCode ?? ""); cmd.Parameters.AddWithValue("@Connection", d.ConnectionMethod ?? "");
            cmd.Parameters.AddWithValue("@Ip", d.IpAddress ?? ""); cmd.Parameters.AddWithValue("@Location", d.Location ?? ""); cmd.Parameters.AddWithValue("@Notes", d.Notes ?? "");
            // The interval is never stored below 1: a value of 0 or -5 is saved as 1.
            cmd.Parameters.AddWithValue("@Firmware", d.FirmwareVersion ?? ""); cmd.Parameters.AddWithValue("@Interval", Math.Max(1, d.ReportIntervalSeconds)); cmd.Parameters.AddWithValue("@Enabled", d.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@State", (int)d.State); cmd.Parameters.AddWithValue("@Last", d.LastReceivedAt.HasValue ? (object)ToDb(d.LastReceivedAt.Value) : DBNull.Value);
        }
        private static object Db(double? v) => v.HasValue ? (object)v.Value : DBNull.Value;
        /// <summary>
        /// The invariant culture keeps this conversion independent of the machine's locale.
        /// </summary>
        private static double? NullableDouble(object value) => value == DBNull.Value ? (double?)null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// A fixed-width, zero-padded format with milliseconds makes string order equal time order,
        /// which every range filter, ORDER BY and the cleanup cutoff depend on. DateTime.Kind is
        /// not written, so UTC and local values cannot be told apart once stored.
        /// </summary>
        private static string ToDb(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        /// <summary>
        /// The invariant culture matches ToDb. The text carries no offset, so the parsed value has
        /// Unspecified kind.
        /// </summary>
        private static DateTime ParseDate(object v) => DateTime.Parse(Convert.ToString(v), CultureInfo.InvariantCulture);
    }
}
