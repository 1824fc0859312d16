/*
 * Adds a device (null) or edits the one given. OK copies the fields into the device and saves it
 * through App.Runtime; a save that throws, such as a MAC that another device has, puts the old
 * values back and keeps the dialog open. Cancel closes with false.
 */
using System;
using System.Windows;
using SensorMonitor.Models;

namespace SensorMonitor.Views
{
    public partial class AddDeviceWindow : Window
    {
        private readonly Device _device;
        public AddDeviceWindow(Device device)
        {
            InitializeComponent(); _device = device ?? new Device(); Title = device == null ? "添加设备" : "编辑设备";
            NameBox.Text = _device.Name; MacBox.Text = _device.Mac; ProtocolBox.SelectedIndex = (int)_device.Protocol;
            LocationBox.Text = _device.Location; NotesBox.Text = _device.Notes; EnabledBox.IsChecked = _device.Enabled;
        }
        private void Ok_Click(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(MacBox.Text)) { MessageBox.Show("请填写设备名称和MAC地址。", "设备"); return; }
            var d = _device; var old = (d.Name, d.Mac, d.Protocol, d.Location, d.Notes, d.Enabled);
            (d.Name, d.Mac, d.Protocol, d.Location, d.Notes, d.Enabled) = (NameBox.Text.Trim(), MacBox.Text.Trim(), (AccessProtocol)ProtocolBox.SelectedIndex, LocationBox.Text.Trim(), NotesBox.Text.Trim(), EnabledBox.IsChecked == true);
            try { App.Runtime.SaveDevice(d); DialogResult = true; }
            catch (Exception ex) { (d.Name, d.Mac, d.Protocol, d.Location, d.Notes, d.Enabled) = old; MessageBox.Show("保存失败：" + ex.Message, "设备"); }
        }
    }
}
