/*
 * Writes telemetry rows as comma- or tab-separated text, replacing any existing file at the path.
 * It writes a fixed header line, then one line per row, and returns the number of data rows
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SensorMonitor.Models;

namespace SensorMonitor.Services
{
    public class CsvExportService
    {
        public int Export(string path, IEnumerable<Telemetry> rows, bool txt)
        {
            char sep = txt ? '\t' : ',';
            int n = 0;
            // UTF8Encoding(true) writes a byte-order mark at the start of the file, and passing
            // false for append overwrites an existing file.
            using (var sw = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                sw.WriteLine(string.Join(sep.ToString(), new[] { "设备","MAC地址","接收时间","温度(℃)","湿度(%RH)","气压(hPa)","高度(m)" }));
                foreach (var r in rows)
                {
                    sw.WriteLine(string.Join(sep.ToString(), new[] {
                        Quote(r.DeviceName, sep), Quote(r.DeviceMac, sep), r.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                        Format(r.Temperature), Format(r.Humidity), Format(r.Pressure), Format(r.Altitude) }));
                    n++;
                }
            }
            return n;
        }
        /// <summary>
        /// A missing reading becomes an empty field. Invariant culture always uses '.' as the
        /// decimal point, so numbers never contain the comma separator, and at most two decimals
        /// are kept: 21.456 becomes "21.46" and 20.0 becomes "20".
        /// </summary>
        private static string Format(double? value) => value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : "";
        private static string Quote(string value, char separator)
        {
            value = value ?? "";
            // Only values containing the separator or a double quote are wrapped in quotes, with
            // inner quotes doubled, so a"b becomes "a""b".
            if (value.IndexOf(separator) < 0 && !value.Contains("\"")) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
