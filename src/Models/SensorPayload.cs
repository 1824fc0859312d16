/*
 * Mirrors the JSON a sensor sends: a status code and model type, with readings, system, network
 * and interval settings as nested objects. The readings are nullable, so a JSON null such as a
 * missing pressure can be held.
 */
namespace SensorMonitor.Models { public class SensorPayload { public int Code { get; set; } public string Type { get; set; } public SensorData Data { get; set; } public SensorSys Sys { get; set; } public SensorNet Net { get; set; } public SensorSet Set { get; set; } }
public class SensorData { public double? Temperature { get; set; } public double? Humidity { get; set; } public double? Pressure { get; set; } public double? Altitude { get; set; } }
/// <summary>
/// StaMac may arrive empty; the MQTT test then matches the device by the MAC in the topic.
/// </summary>
public class SensorSys { public string StaMac { get; set; } public string EthMac { get; set; } public string Version { get; set; } }
public class SensorNet { public string ConnectionMethod { get; set; } public string Ip { get; set; } }
public class SensorSet { public int TcpIntervalTime { get; set; } public int MqttIntervalTime { get; set; } } }
