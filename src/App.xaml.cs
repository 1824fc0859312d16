/*
 * Creates and initializes the shared RuntimeContext before showing MainWindow, which reads
 * App.Runtime, and stops it on exit if it was created.
 */
using System.Windows;
using SensorMonitor.Services;
using SensorMonitor.Views;

namespace SensorMonitor
{
    public partial class App : Application
    {
        public static RuntimeContext Runtime { get; private set; }
        private void OnStartup(object sender, StartupEventArgs e) { Runtime = new RuntimeContext(); Runtime.Initialize(); new MainWindow().Show(); }
        private void OnExit(object sender, ExitEventArgs e) => Runtime?.Stop();
    }
}
