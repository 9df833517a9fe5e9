/*
 * Runs a mosquitto process on a port from FreePort and connects an MQTTnet client once the port
 * accepts TCP. The client subscribes to gf/# and records each message's topic and UTF-8 payload in
 * Messages. Publish goes through the same client, so the test's own messages are recorded as well.
 * Stop disposes the client and kills the process, and Start can then run the broker again on the
 * same Port. Messages is kept across the restart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using MQTTnet;

namespace DoohPlaybackService.Tests;

/// <summary>
///     A mosquitto broker the test starts on a free loopback port, and a client that records every message.
/// </summary>
internal sealed class Mosquitto : IDisposable
{
    private Process? broker;
    private IMqttClient? client;

    public Mosquitto()
    {
        Port = LoopbackServer.FreePort();
        Start();
    }

    public int Port { get; }

    public ConcurrentQueue<(string Topic, string Payload)> Messages { get; } = new();

    public void Start()
    {
        // Uses the absolute path if it exists, or else lets the process lookup find mosquitto on
        // PATH.
        var path = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
        broker = Process.Start(new ProcessStartInfo(path, $"-p {Port}") { RedirectStandardError = true, RedirectStandardOutput = true });
        // Up to 50 tries 100 ms apart, about 5 seconds. If none succeeds, Start returns with no
        // client connected.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                // A bare TCP connect probes whether the broker accepts connections before the MQTT
                // client connects.
                using (new TcpClient("127.0.0.1", Port))
                {
                }

                client = Connect();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Stop()
    {
        client?.Dispose();
        broker?.Kill();
        broker?.WaitForExit();
    }

    public void Publish(string topic, string payload)
    {
        client!.PublishStringAsync(topic, payload).GetAwaiter().GetResult();
    }

    public (string Topic, string Payload) WaitFor(Func<(string Topic, string Payload), bool> match, int timeoutMs = 10000)
    {
        (string Topic, string Payload) found = default;
        // The assignment inside the lambda keeps the last match. A default tuple stands for no
        // match yet.
        TestServices.Until(() => (found = Messages.FirstOrDefault(match)) != default, timeoutMs);
        return found;
    }

    private IMqttClient Connect()
    {
        var mqttClient = new MqttClientFactory().CreateMqttClient();
        mqttClient.ApplicationMessageReceivedAsync += e =>
        {
            Messages.Enqueue((e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
            return Task.CompletedTask;
        };
        mqttClient.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).Build()).GetAwaiter().GetResult();
        mqttClient.SubscribeAsync("gf/#").GetAwaiter().GetResult();
        return mqttClient;
    }

    public void Dispose() => Stop();
}
