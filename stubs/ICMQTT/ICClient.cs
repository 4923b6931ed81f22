// REPLACEMENT of the maker's MQTT wrapper ICMQTT (not served), with only the members that the business layer calls,
// handing on to MQTTnet. It is not the project's code. The constructor starts connecting on a background
// task: the caller subscribes right after it returns, well before a connect's network round trip ends.
// While not connected a new try follows every few seconds. Disconnected is raised when the first try fails
// or the connection drops, Connected when a try succeeds: each once per change. Publish sends while
// connected and drops the message silently otherwise. Dispose ends the tries and disconnects.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;

namespace ICMQTT
{
    public class ClientOptions
    {
        public string clientId { get; set; }
        public string IP { get; set; }
        public int port { get; set; }
        public string pwd { get; set; }
        public string uid { get; set; }
    }

    public class ICClient
    {
        public delegate void DisconnectedEventHandler();

        public event DisconnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;

        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private readonly MqttClientOptions mqttOptions;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public ICClient(ClientOptions options)
        {
            MqttClientOptionsBuilder builder = new MqttClientOptionsBuilder()
                .WithTcpServer(options.IP, options.port)
                .WithClientId(options.clientId);
            if (!string.IsNullOrEmpty(options.uid)) builder = builder.WithCredentials(options.uid, options.pwd);
            mqttOptions = builder.Build();
            Task.Run(KeepConnectedAsync);
        }

        // Every RetryDelay, until Dispose: connects when not connected, and reports each change.
        private async Task KeepConnectedAsync()
        {
            bool? wasConnected = null;
            while (!stop.IsCancellationRequested)
            {
                if (!client.IsConnected)
                {
                    try { await client.ConnectAsync(mqttOptions); } catch (Exception) { }
                }
                bool isConnected = client.IsConnected;
                if (isConnected != wasConnected)
                {
                    wasConnected = isConnected;
                    try { (isConnected ? Connected : Disconnected)?.Invoke(); } catch (Exception) { }
                }
                try { await Task.Delay(RetryDelay, stop.Token); } catch (OperationCanceledException) { }
            }
            try { await client.DisconnectAsync(); } catch (Exception) { }
        }

        public void Dispose()
        {
            stop.Cancel();
        }

        public void Publish(string topic, string payload, MqttQualityOfServiceLevel qos)
        {
            if (!client.IsConnected) return;
            MqttApplicationMessage message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(Encoding.UTF8.GetBytes(payload))
                .WithQualityOfServiceLevel(qos)
                .Build();
            // A connection that drops during the send loses this message like any other while not connected.
            try { client.PublishAsync(message).GetAwaiter().GetResult(); } catch (Exception) { }
        }
    }
}
