using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MqttNetWrapper.Tests
{
    /// <summary>
    /// A WrapperBroker of one test on a free loopback port, with the test codebook and a
    /// connection config file in a folder of its own, and federates joined to it.
    /// </summary>
    sealed class Platform : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("mqttnetwrapper").FullName;
        public readonly string Codebook;
        public readonly string Config;
        public readonly int Port;
        public readonly WrapperBroker Broker;

        public Platform(Func<string, string, bool> checkUserNameAndPassword = null)
        {
            Codebook = Path.Combine(Dir, "codebook.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "codebook.json"), Codebook);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Config = WriteConfig("connection.json", "{ \"Server_IP\": \"127.0.0.1\", \"Server_port\": \"" + Port + "\", \"ClientID\": \"fed\" }");
            Broker = new WrapperBroker(Codebook, Config);
            Broker.CheckUserNameAndPassword = checkUserNameAndPassword;
            Start();
        }

        public void Start()
        {
            Broker.Start();
            Assert.True(Until(() =>
            {
                try { using var probe = new TcpClient("127.0.0.1", Port); return true; }
                catch (SocketException) { return false; }
            }), "broker does not listen");
        }

        public string WriteConfig(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Starts joining and waits up to a bound for the federate to be connected.
        /// </summary>
        public Federate Join(string uid, string codebook = null, Action<Federate> setup = null)
        {
            var federate = new Federate();
            setup?.Invoke(federate);
            federate.JoinPlaform(codebook ?? Codebook, Config, uid);
            Until(() => federate.IsConnected);
            return federate;
        }

        public static Dictionary<string, string> Values(params string[] pairs) =>
            pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Broker.Stop();
            Until(() => !Broker.IsAlive);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Everything a federate's callbacks receive, one line each: "new", "del", "attr" or "int",
    /// the class or interaction, the guid and the values ordered by key.
    /// </summary>
    sealed class Inbox
    {
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly Federate Federate;

        public Inbox(Federate federate)
        {
            Federate = federate;
            federate.NotifyNewObject = (className, guid) => lines.Add($"new {className} {guid}");
            federate.NotifyDelObject = (className, guid) => lines.Add($"del {className} {guid}");
            federate.RecieveObjectAttributes = (className, guid, values) => lines.Add($"attr {className} {guid} {Text(values)}");
            federate.RecieveInteraction = (name, values) => lines.Add($"int {name} {Text(values)}");
        }

        static string Text(Dictionary<string, string> values) =>
            string.Join(",", values.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "=" + v.Value));

        /// <summary>
        /// The next line, or null when none comes within the bound.
        /// </summary>
        public string Next(int milliseconds = 5000) => lines.TryTake(out string line, milliseconds) ? line : null;
    }
}
