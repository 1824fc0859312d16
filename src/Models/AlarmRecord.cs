/*
 * Holds one alarm: the device, the alarm type, the trigger and threshold values, and when it
 * started and recovered, with State telling Active from Recovered.
 */
using System;
namespace SensorMonitor.Models { public enum AlarmState { Active = 0, Recovered = 1 }
/// <summary>
/// A null TriggerValue prints as nothing at the end of the line.
/// </summary>
public class AlarmRecord { public long Id { get; set; } public long DeviceId { get; set; } public string DeviceName { get; set; } public string AlarmType { get; set; } public double? TriggerValue { get; set; } public double? ThresholdValue { get; set; } public DateTime StartedAt { get; set; } public DateTime? RecoveredAt { get; set; } public AlarmState State { get; set; } public override string ToString() => $"{StartedAt:yyyy-MM-dd HH:mm:ss}  {DeviceName}  {AlarmType} {TriggerValue}"; } }
