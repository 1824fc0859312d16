/*
 * Three WPF pages share one host window: a device list that filters, adds, edits, deletes and
 * opens devices; a detail page that charts recent readings with OxyPlot and edits alarm
 * thresholds; and an export page that writes a date range of readings to a file. All data comes
 * from App.Runtime: its device list, its database and its exporter. Moving between pages goes
 * through PageHostShim, which swaps MainWindow.PageHost.Content, so every visit builds a fresh
 * page. The detail chart is rebuilt whole on every option change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SensorMonitor.Models;

namespace SensorMonitor.Views
{
    public partial class DeviceDetailView : UserControl
    {
        public Device Device { get; }
        public PlotModel TrendPlot { get; private set; }
        public string NetworkInfo => $"接入协议：{Device.Protocol}\n连接方式：{Device.ConnectionMethod}\nIP地址：{Device.IpAddress}\nSTA MAC：{Device.Mac}";
        /// <summary>
        /// Offline time is twice the report interval, so a 30-second interval shows 60 seconds.
        /// </summary>
        public string DeviceInfo => $"系列：{Device.Series}\n具体型号：{Device.ModelCode}\n固件版本：{Device.FirmwareVersion}\n上报间隔：{Device.ReportIntervalSeconds} 秒\n离线判定：{Device.ReportIntervalSeconds * 2} 秒";
        public ObservableCollection<ThresholdRow> ThresholdRows { get; } = new ObservableCollection<ThresholdRow>();
        public DeviceDetailView(Device device)
        {
            // Shows the last 24 hours (item 2, Tag 24) with temperature and humidity by default.
            // DataContext is set last, so the first BuildPlot skips its binding reset and the
            // bindings see the finished model.
            Device = device; InitializeComponent(); BuildThresholds(); TrendTemperature.IsChecked = true; TrendHumidity.IsChecked = true; TrendRangeBox.SelectedIndex = 2; BuildPlot(); DataContext = this;
        }
        /// <summary>
        /// The IsInitialized check skips rebuilds raised while the XAML is still loading.
        /// </summary>
        private void TrendMetric_Changed(object sender, RoutedEventArgs e) { if (IsInitialized) BuildPlot(); }
        private void BuildPlot()
        {
            // Hours come from the selected item's Tag, for example 168 for the 7-day item. With no
            // selection or a non-numeric Tag the range falls back to 24.
            int hours = int.TryParse((TrendRangeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var h) ? h : 24;
            // At most 10000 rows are fetched. They are sorted ascending by ReceivedAt so each line
            // series runs left to right.
            var data = App.Runtime.Database.QueryTelemetry(Device.Id, DateTime.Now.AddHours(-hours), DateTime.Now, 10000).OrderBy(x => x.ReceivedAt).ToList();
            var model = new PlotModel { IsLegendVisible = true };
            // Up to 24 hours the labels show only the time; longer ranges add the date.
            model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = hours <= 24 ? "HH:mm" : "MM-dd HH:mm" });
            // Only checked temperature and humidity values are gathered, with nulls dropped, to
            // size the shared left axis.
            var environmentValues = data.SelectMany(x => new double?[] { TrendTemperature.IsChecked == true ? x.Temperature : null, TrendHumidity.IsChecked == true ? x.Humidity : null }).Where(x => x != null).Select(x => x.Value).ToList();
            // The axis always covers at least -20 to 100 and widens outward to a multiple of 10. A
            // minimum of -27.3 gives floor(-2.73)*10 = -30; a maximum of 104.2 gives 110.
            double envMin = Math.Min(-20, environmentValues.Any() ? Math.Floor(environmentValues.Min() / 10) * 10 : -20);
            double envMax = Math.Max(100, environmentValues.Any() ? Math.Ceiling(environmentValues.Max() / 10) * 10 : 100);
            // Temperature and humidity share this one axis through the key "environment".
            if (TrendTemperature.IsChecked == true || TrendHumidity.IsChecked == true) model.Axes.Add(new LinearAxis { Key = "environment", Position = AxisPosition.Left, Minimum = envMin, Maximum = envMax, MajorStep = 10, MinorStep = 5, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, MajorGridlineColor = OxyColor.FromAColor(45, OxyColors.Gray), MinorGridlineColor = OxyColor.FromAColor(22, OxyColors.Gray), Title = "温度(℃) / 湿度(%RH)" });
            if (TrendTemperature.IsChecked == true) AddSeries(model, "environment", "温度", OxyColors.DodgerBlue, data.Select(x => (x.ReceivedAt, x.Temperature)));
            if (TrendHumidity.IsChecked == true) AddSeries(model, "environment", "湿度", OxyColors.SeaGreen, data.Select(x => (x.ReceivedAt, x.Humidity)));
            // Pressure sits on the inner right tier (0). Altitude uses tier 1, so its axis is
            // drawn outside the pressure axis.
            if (TrendPressure.IsChecked == true) AddRightMetric(model, "pressure", "气压", "hPa", OxyColors.DarkOrange, 0, 800, 1200, data.Select(x => (x.ReceivedAt, x.Pressure)));
            if (TrendAltitude.IsChecked == true) AddRightMetric(model, "altitude", "高度", "m", OxyColor.FromRgb(124, 77, 255), 1, 0, 1000, data.Select(x => (x.ReceivedAt, x.Altitude)));
            // Resetting DataContext makes the PlotView binding read the new TrendPlot. The reset
            // is skipped while DataContext is still null during construction.
            TrendPlot = model; if (DataContext != null) { DataContext = null; DataContext = this; }
        }
        /// <summary>
        /// Widens the default range the same way as the left axis. Observed altitudes of -12.5 to
        /// 1043 give -20 to 1050 in place of 0 to 1000.
        /// </summary>
        private static void AddRightMetric(PlotModel model, string key, string title, string unit, OxyColor color, int tier, double defaultMin, double defaultMax, IEnumerable<(DateTime, double?)> values)
        {
            var points = values.ToList(); var observed = points.Where(x => x.Item2.HasValue).Select(x => x.Item2.Value).ToList();
            double min = observed.Any() ? Math.Min(defaultMin, Math.Floor(observed.Min() / 10) * 10) : defaultMin;
            double max = observed.Any() ? Math.Max(defaultMax, Math.Ceiling(observed.Max() / 10) * 10) : defaultMax;
            // Steps depend on the key: pressure uses 50/10, and every other key uses 100/50.
            int major = key == "pressure" ? 50 : 100, minor = key == "pressure" ? 10 : 50;
            model.Axes.Add(new LinearAxis { Key = key, Position = AxisPosition.Right, PositionTier = tier, Minimum = min, Maximum = max, MajorStep = major, MinorStep = minor, Title = $"{title} ({unit})", AxislineColor = color, TextColor = color, TitleColor = color });
            AddSeries(model, key, title, color, points);
        }
        private static void AddSeries(PlotModel model, string key, string title, OxyColor color, IEnumerable<(DateTime, double?)> values)
        {
            var series = new LineSeries { Title = title, Color = color, StrokeThickness = 2, YAxisKey = key };
            // Null readings are left out, so the line runs straight from one present point to the
            // next.
            foreach (var d in values) if (d.Item2.HasValue) series.Points.Add(DateTimeAxis.CreateDataPoint(d.Item1, d.Item2.Value));
            model.Series.Add(series);
        }
        private void BuildThresholds()
        {
            // Rows are added in a fixed order (temperature, humidity, pressure, altitude).
            // SaveThreshold_Click reads them back by index 0–3, so the two orders must match.
            var t = App.Runtime.Database.GetThreshold(Device.Id);
            ThresholdRows.Add(new ThresholdRow("温度", "℃", t.Temperature));
            ThresholdRows.Add(new ThresholdRow("湿度", "%RH", t.Humidity));
            ThresholdRows.Add(new ThresholdRow("气压", "hPa", t.Pressure));
            ThresholdRows.Add(new ThresholdRow("高度", "m", t.Altitude));
        }
        private void SaveThreshold_Click(object sender, RoutedEventArgs e)
        {
            var th = new AlarmThreshold { DeviceId = Device.Id, Temperature = ThresholdRows[0].ToMetric(), Humidity = ThresholdRows[1].ToMetric(), Pressure = ThresholdRows[2].ToMetric(), Altitude = ThresholdRows[3].ToMetric() };
            App.Runtime.Database.SaveThreshold(th); MessageBox.Show("告警阈值已保存。", "保存成功");
        }
        /// <summary>
        /// The list page is rebuilt from App.Runtime.Devices, so any search or protocol filter is
        /// lost.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => PageHostShim.Show(Window.GetWindow(this) as MainWindow, new DeviceManagementView());
    }

    /// <summary>
    /// Editable copy of one MetricThreshold for the grid. Edits change only the row until ToMetric
    /// builds a new value on save.
    /// </summary>
    public class ThresholdRow
    {
        public string Name { get; set; } = ""; public string Unit { get; set; } = ""; public bool Enabled { get; set; }
        public double Lower { get; set; } public double Upper { get; set; } public double Hysteresis { get; set; }
        public ThresholdRow(string name, string unit, MetricThreshold metric) { Name = name; Unit = unit; Enabled = metric.Enabled; Lower = metric.Lower; Upper = metric.Upper; Hysteresis = metric.Hysteresis; }
        public MetricThreshold ToMetric() => new MetricThreshold { Enabled = Enabled, Lower = Lower, Upper = Upper, Hysteresis = Hysteresis };
    }

    public partial class DeviceManagementView : UserControl
    {
        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();
        public DeviceManagementView() { InitializeComponent(); DataContext = this; Refresh(); }
        /// <summary>
        /// Copies the runtime list without any filter. Refresh_Click reloads the runtime list
        /// before calling this.
        /// </summary>
        private void Refresh() { Devices.Clear(); foreach (var d in App.Runtime.Devices) Devices.Add(d); }
        private void Refresh_Click(object s, RoutedEventArgs e) { App.Runtime.ReloadDevices(); Refresh(); }
        /// <summary>
        /// A null device opens the dialog in add mode. The list refreshes only when the dialog
        /// returns true.
        /// </summary>
        private void Add_Click(object s, RoutedEventArgs e) { if (new AddDeviceWindow(null) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Refresh(); }
        /// <summary>
        /// Each row's button Tag is bound to its Device, so the clicked row's device is passed to
        /// the dialog.
        /// </summary>
        private void Edit_Click(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.Tag is Device d && new AddDeviceWindow(d) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Refresh(); }
        private void Delete_Click(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.Tag is Device d && MessageBox.Show("确定删除设备“" + d.Name + "”及其历史数据？", "删除设备", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) { App.Runtime.DeleteDevice(d); Refresh(); } }
        private void View_Click(object s, RoutedEventArgs e) => Open((s as FrameworkElement)?.Tag as Device);
        private void Grid_DoubleClick(object s, MouseButtonEventArgs e) => Open(Grid.SelectedItem as Device);
        /// <summary>
        /// A null device, such as a double-click with no selected row, does nothing.
        /// </summary>
        private void Open(Device d) { if (d != null) PageHostShim.Show(Window.GetWindow(this) as MainWindow, new DeviceDetailView(d)); }
        /// <summary>
        /// The IsLoaded check ignores events raised while the page loads. The name match ignores
        /// case, while the MAC is compared against the lowercased query as it is stored. A protocol
        /// passes when it equals the item text, or when "全部协议" is chosen; with no selection,
        /// nothing passes.
        /// </summary>
        private void Filter_Changed(object s, object e) { if (!IsLoaded) return; var q = (SearchBox.Text ?? "").ToLowerInvariant(); var p = (ProtocolFilter.SelectedItem as ComboBoxItem)?.Content?.ToString(); Devices.Clear(); foreach (var d in App.Runtime.Devices.Where(x => (string.IsNullOrWhiteSpace(q) || (x.Name ?? "").ToLowerInvariant().Contains(q) || (x.Mac ?? "").Contains(q)) && (p == "全部协议" || x.Protocol.ToString() == p))) Devices.Add(d); }
    }

    /// <summary>
    /// When the window is not a MainWindow, the cast gives null and no page change happens.
    /// </summary>
    internal static class PageHostShim { public static void Show(MainWindow w, object view) { if (w != null) w.PageHost.Content = view; } }

    public partial class ExportView : UserControl
    {
        public ExportView()
        {
            // The first device is preselected; the index is -1 when the list is empty.
            InitializeComponent(); DeviceBox.ItemsSource = App.Runtime.Devices; DeviceBox.SelectedIndex = App.Runtime.Devices.Count > 0 ? 0 : -1;
            FromDate.SelectedDate = DateTime.Today.AddDays(-7); ToDate.SelectedDate = DateTime.Today;
            // The default file name carries a timestamp with seconds, so repeated visits suggest
            // different files.
            PathBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), $"sensor_export_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        }
        private void Browse_Click(object s, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.SaveFileDialog { Filter = "CSV文件|*.csv|TXT文件|*.txt", FileName = Path.GetFileName(PathBox.Text) }; if (d.ShowDialog() == true) PathBox.Text = d.FileName;
        }
        private void Export_Click(object s, RoutedEventArgs e)
        {
            if (!(DeviceBox.SelectedItem is Device d)) { MessageBox.Show("请选择设备。", "数据导出"); return; }
            // TXT is chosen whenever the CSV radio is not checked, and the path is then forced to
            // end in .txt. A CSV export keeps whatever extension the path has.
            bool txt = CsvRadio.IsChecked != true; if (txt && !PathBox.Text.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) PathBox.Text = Path.ChangeExtension(PathBox.Text, ".txt");
            // A day is added to the end date so the whole end day is included: an end of 05-10
            // queries up to 05-11 00:00. A missing start date falls back to seven days ago.
            var rows = App.Runtime.Database.QueryTelemetry(d.Id, FromDate.SelectedDate ?? DateTime.Today.AddDays(-7), (ToDate.SelectedDate ?? DateTime.Today).AddDays(1), 1000000); Progress.Value = 40;
            // The summary shows the row count returned by the exporter.
            int count = App.Runtime.Exporter.Export(PathBox.Text, rows, txt); Progress.Value = 100;
            // Dates are printed from the pickers themselves, so a cleared picker shows blank even
            // though the query used a default.
            Summary.Text = $"设备：{d.Name}\n时间：{FromDate.SelectedDate:yyyy-MM-dd} 至 {ToDate.SelectedDate:yyyy-MM-dd}\n格式：{(txt ? "TXT" : "CSV")}\n已导出：{count:N0} 行\n文件：{PathBox.Text}";
        }
    }
}
