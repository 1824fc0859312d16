using System;
namespace SensorMonitor.Models { public class DeviceEvent { public long Id { get; set; } public long DeviceId { get; set; } public string DeviceName { get; set; } public string EventType { get; set; } public DateTime OccurredAt { get; set; } public string Message { get; set; } public override string ToString() => $"{OccurredAt:yyyy-MM-dd HH:mm:ss}  {DeviceName}  {Message}"; } }
