/*
 * The host window: five buttons each put a new page into PageHost, the home page first, and the
 * status bar shows the runtime's MQTT and TCP status, read again on every Changed.
 */
using System.Windows;

namespace SensorMonitor.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent(); PageHost.Content = new HomeView(); ShowStatus();
            App.Runtime.Changed += OnChanged; Closed += (s, e) => App.Runtime.Changed -= OnChanged;
        }
        private void OnChanged() => Dispatcher.Invoke(ShowStatus);
        private void ShowStatus() { MqttStatusText.Text = App.Runtime.MqttStatus; TcpStatusText.Text = App.Runtime.TcpStatus; }
        private void Home_Click(object s, RoutedEventArgs e) => PageHost.Content = new HomeView();
        private void Devices_Click(object s, RoutedEventArgs e) => PageHost.Content = new DeviceManagementView();
        private void History_Click(object s, RoutedEventArgs e) => PageHost.Content = new HistoryView();
        private void Export_Click(object s, RoutedEventArgs e) => PageHost.Content = new ExportView();
        private void Settings_Click(object s, RoutedEventArgs e) => PageHost.Content = new SettingsView();
    }
}
