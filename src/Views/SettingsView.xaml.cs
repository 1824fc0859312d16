/*
 * Fills the form from the shared App.Runtime.Settings object when the control loads. On save it
 * validates the numeric fields, writes every field back into that same object, persists it and
 * restarts the runtime's connections so the new values take effect. The MQTT test builds a
 * throwaway client from the form's current values, so it can be run before saving. The other
 * buttons browse for or open the data folder and clean up expired data in the runtime's database.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using SensorMonitor.Models;

namespace SensorMonitor.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            // Loading waits for the Loaded event rather than running in the constructor, so the
            // form is refilled from the runtime settings whenever WPF loads the control.
            Loaded += (s, e) => LoadSettings();
        }

        private void LoadSettings()
        {
            var s = App.Runtime.Settings;
            MqttHost.Text = s.MqttHost;
            MqttPort.Text = s.MqttPort.ToString();
            // The password box is deliberately left empty here, because the stored password stays
            // encrypted; see Save_Click for how an empty box is treated.
            MqttUser.Text = s.MqttUsername;
            TlsBox.IsChecked = s.MqttTls;
            ReconnectBox.IsChecked = s.MqttAutoReconnect;
            TcpPort.Text = s.TcpListenPort.ToString();
            TcpEnabled.IsChecked = s.TcpServerEnabled;
            LocalIpText.Text = GetLocalIpv4Addresses();
            DataPath.Text = s.DataDirectory;
            RetentionDays.Text = s.RetentionDays.ToString();
            MinSpace.Text = s.MinimumFreeSpaceMb.ToString();
        }

        private static string GetLocalIpv4Addresses()
        {
            try
            {
                var values = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && !a.Address.ToString().StartsWith("169.254."))
                    .Select(a => a.Address.ToString())
                    .Distinct().ToList();
                return values.Count > 0 ? string.Join("  /  ", values) : "未检测到可用IPv4地址";
            }
            catch { return "未检测到可用IPv4地址"; }
        }

        private async void Save_Click(object s, RoutedEventArgs e)
        {
            // All four numbers are parsed before anything is assigned, so one bad field leaves the
            // settings object untouched. Only the format is checked here: any int, including zero
            // or a negative value, is accepted.
            if (!int.TryParse(MqttPort.Text, out var mqttPort) || !int.TryParse(TcpPort.Text, out var tcpPort) || !int.TryParse(RetentionDays.Text, out var days) || !int.TryParse(MinSpace.Text, out var min))
            {
                MessageBox.Show("端口、保存天数和空间请输入有效整数。", "设置"); return;
            }
            var settings = App.Runtime.Settings;
            settings.MqttHost = MqttHost.Text.Trim();
            settings.MqttPort = mqttPort;
            settings.MqttUsername = MqttUser.Text.Trim();
            // An empty box means "keep the current password", so the stored encrypted value is
            // only replaced when a new password is typed.
            if (!string.IsNullOrEmpty(MqttPassword.Password))
                settings.EncryptedMqttPassword = App.Runtime.SettingsService.Protect(MqttPassword.Password);
            settings.MqttTls = TlsBox.IsChecked == true;
            settings.MqttAutoReconnect = ReconnectBox.IsChecked == true;
            settings.TcpListenPort = tcpPort;
            settings.TcpServerEnabled = TcpEnabled.IsChecked == true;
            settings.DataDirectory = DataPath.Text.Trim();
            settings.RetentionDays = days;
            settings.MinimumFreeSpaceMb = min;
            // The settings are persisted before the connections are restarted. The label then
            // reports the MQTT state the runtime has once the restart completes.
            App.Runtime.SaveSettings();
            await App.Runtime.RestartConnectionsAsync();
            MqttResult.Text = App.Runtime.MqttConnected ? "连接成功" : "正在重连";
            MessageBox.Show("设置已保存，并已应用新的连接参数。", "保存成功");
        }

        private async void TestMqtt_Click(object s, RoutedEventArgs e)
        {
            if (!int.TryParse(MqttPort.Text, out var port)) { MqttResult.Text = "端口无效"; return; }
            MqttResult.Text = "正在测试...";
            try
            {
                // If the box is empty, the test falls back to the saved password, decrypted, so a
                // saved account can be tested without retyping it.
                string pass = string.IsNullOrEmpty(MqttPassword.Password)
                    ? App.Runtime.SettingsService.Unprotect(App.Runtime.Settings.EncryptedMqttPassword)
                    : MqttPassword.Password;
                using var client = new MQTTnet.MqttClientFactory().CreateMqttClient();
                // A random 8-hex-character suffix gives each test its own client ID.
                var options = new MQTTnet.MqttClientOptionsBuilder()
                    .WithClientId("STSensorManager-Test-" + Guid.NewGuid().ToString("N").Substring(0,8))
                    .WithTcpServer(MqttHost.Text.Trim(), port)
                    .WithCredentials(MqttUser.Text.Trim(), pass)
                    .WithTlsOptions(o => o.UseTls(TlsBox.IsChecked == true))
                    .WithCleanSession(true)
                    .Build();
                // A connect that takes longer than 10 seconds is cancelled. The resulting
                // exception reaches the catch below, which shows its innermost message.
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    await client.ConnectAsync(options, timeout.Token);
                MqttResult.Text = client.IsConnected ? "连接测试成功" : "连接测试失败";
                if (client.IsConnected) await client.DisconnectAsync(new MQTTnet.MqttClientDisconnectOptionsBuilder().Build());
            }
            catch (Exception ex) { MqttResult.Text = "失败：" + ex.GetBaseException().Message; }
        }

        private void Browse_Click(object s, RoutedEventArgs e)
        {
            // The dialog opens at the current path, and the text box only changes when the user
            // confirms with OK.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog()) { dlg.SelectedPath = DataPath.Text; if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) DataPath.Text = dlg.SelectedPath; }
        }

        private void Cleanup_Click(object s, RoutedEventArgs e)
        {
            // The cleanup call is synchronous on the UI thread, so the confirmation appears only
            // after it returns; an error, such as a data folder that cannot be opened, is shown instead.
            try { App.Runtime.Database.Cleanup(); }
            catch (Exception ex) { MessageBox.Show("清理失败：" + ex.Message, "数据清理"); return; }
            MessageBox.Show("过期数据清理完成。", "数据清理");
        }

        private void OpenFolder_Click(object s, RoutedEventArgs e)
        {
            // Creating the folder first (no effect if it already exists) lets Explorer open a
            // directory nothing has written yet. The quotes keep a path with spaces as one
            // argument. An empty or invalid path is reported instead.
            try
            {
                Directory.CreateDirectory(DataPath.Text);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + DataPath.Text + "\"");
            }
            catch (Exception ex) { MessageBox.Show("无法打开数据目录：" + ex.Message, "数据目录"); }
        }
    }
}
