/*
 * Connects to an MQTT broker and hands each received payload, decoded as UTF-8, to the
 * TelemetryProcessor, tagged as MQTT along with its topic. StartAsync builds the client and
 * attaches the message, connected and disconnected handlers before the first ConnectAsync. The
 * subscription happens in the connected handler, so it is renewed on every reconnect, which
 * matters because each session starts clean. StopAsync cancels the shared token source, and that
 * aborts pending connects and stops the disconnected handler from reconnecting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using SensorMonitor.Models;

namespace SensorMonitor.Services
{
    public class MqttReceiverService
    {
        private readonly AppSettings _settings; private readonly SettingsService _settingsService; private readonly TelemetryProcessor _processor;
        private IMqttClient _client; private CancellationTokenSource _cts;
        public bool IsConnected => _client?.IsConnected == true;
        public event Action<bool, string> ConnectionChanged;
        public MqttReceiverService(AppSettings settings, SettingsService settingsService, TelemetryProcessor processor) { _settings = settings; _settingsService = settingsService; _processor = processor; }
        public async Task StartAsync()
        {
            // A call while connected does nothing; a call while disconnected replaces both the
            // client and the token source.
            if (IsConnected) return; _cts = new CancellationTokenSource();
            var factory = new MqttClientFactory(); _client = factory.CreateMqttClient();
            _client.ApplicationMessageReceivedAsync += e => { var payload = e.ApplicationMessage.ConvertPayloadToString(); _processor.Process(payload, AccessProtocol.MQTT, e.ApplicationMessage.Topic); return Task.CompletedTask; };
            // The + wildcard matches exactly one topic level.
            _client.ConnectedAsync += async e => { ConnectionChanged?.Invoke(true, "MQTT服务已连接"); await _client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic("/public/+/subscribe").WithAtMostOnceQoS().Build()); };
            _client.DisconnectedAsync += async e => { ConnectionChanged?.Invoke(false, "MQTT服务断开"); if (_settings.MqttAutoReconnect && !_cts.IsCancellationRequested) { await Task.Delay(3000); try { await ConnectAsync(); } catch { } } };
            await ConnectAsync();
        }
        /// <summary>
        /// A random eight-character hexadecimal suffix gives each connection its own client id, so
        /// two running instances do not displace each other at the broker.
        /// </summary>
        private Task ConnectAsync() => _client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("STSensorManager-" + Guid.NewGuid().ToString("N").Substring(0, 8)).WithTcpServer(_settings.MqttHost, _settings.MqttPort).WithCredentials(_settings.MqttUsername, _settingsService.Unprotect(_settings.EncryptedMqttPassword)).WithTlsOptions(o => o.UseTls(_settings.MqttTls)).WithCleanSession(true).Build(), _cts.Token);
        public async Task StopAsync() { _cts?.Cancel(); if (_client?.IsConnected == true) await _client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build()); ConnectionChanged?.Invoke(false, "MQTT服务已停止"); }
    }
}
