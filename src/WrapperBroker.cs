/*
 * Runs an MQTT broker on a background thread. The constructor loads a codebook and reads the port
 * from a JSON config. Start launches WorkAsync on a new thread, which builds the server, attaches
 * handlers for subscriptions, publishes and connection checks, and starts it. It then polls
 * RunningState until Stop clears it, and stops the server. A client's password may carry extra
 * info before Codebook.CheckStringIdentifier; the password part must equal the codebook's check
 * string, and a set CheckUserNameAndPassword must also accept the username and that info.
 */
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;

namespace MqttNetWrapper
{
    public class WrapperBroker
    {
        /// <summary>
        /// Kept as text and parsed only in WorkAsync, so a non-numeric port fails there rather than
        /// in the constructor.
        /// </summary>
        string ServerPort;
        MqttServer MqttServer;
        Thread WorkThread;
        Codebook codebook;
        /// <summary>
        /// RunningState is the stop request: WorkAsync sets it, Stop clears it and the loop polls
        /// it. IsRunning stays true until WorkAsync's body has finished.
        /// </summary>
        bool RunningState = false;
        bool IsRunning = false;
        public WrapperBroker(string codebookPath, string connectionConfigPath)
        {
            codebook = new Codebook(codebookPath);
            // Throws when the config file is missing, so construction fails before any thread
            // exists.
            ParseConnecttionConfig(connectionConfigPath);
            // Created but not started, so IsAlive can read WorkThread before the first Start.
            WorkThread = new Thread(WorkAsync);
        }

        /// <summary>
        /// Optional extra check on the username and the info part of the password; when null, only
        /// the password is checked.
        /// </summary>
        public Func<string, string, bool> CheckUserNameAndPassword = null;
        public void Start()
        {
            // A finished thread cannot be started again, so each start makes a new one.
            if (IsAlive)
            {
                Debug.WriteLine("Broker has already running");
                return;
            }
            WorkThread = new Thread(WorkAsync);
            // A background thread does not keep the process alive on exit.
            WorkThread.IsBackground = true;
            WorkThread.Start();
        }

        public void Stop()
        {
            // Stop returns at once; the loop sees the flag within about 100 ms and then stops the
            // server.
            RunningState = false;
        }

        // The work thread may end at the first await while the server still runs, so IsRunning counts too.
        public bool IsAlive { get => IsRunning || WorkThread.IsAlive; }
        private async void WorkAsync()
        {
            // Set before anything can throw, so IsAlive is already true while the server starts.
            IsRunning = true;
            RunningState = true;
            try
            {
                // A non-numeric port throws here and is handled by the catch below, which ends the
                // broker.
                int port = Int32.Parse(ServerPort);
                var optionsBuilder = new MqttServerOptionsBuilder()
                    .WithDefaultEndpoint()
                    .WithDefaultEndpointPort(port)
                                .WithDefaultEndpointBoundIPV6Address(IPAddress.None);
                var mqttFactory = new MqttServerFactory();
                MqttServer = mqttFactory.CreateMqttServer(optionsBuilder.Build());
                // Every subscription is accepted and logged.
                MqttServer.InterceptingSubscriptionAsync += async c =>
                                {
                                    c.ProcessSubscription = true;
                                    if (c.ProcessSubscription)
                                    {
                                        Debug.WriteLine($"Server New subscription: ClientId = {c.ClientId}, TopicFilter = {c.TopicFilter}");
                                    }
                                    else
                                    {
                                        Debug.WriteLine($"Server Subscription failed for clientId = {c.ClientId}, TopicFilter = {c.TopicFilter}");
                                    }
                                };
                // Every publish is passed on; the payload is logged as text, or as null when
                // absent.
                MqttServer.InterceptingPublishAsync += async c =>
                                {
                                    c.ProcessPublish = true;
                                    string Message = c.ApplicationMessage?.Payload == null ? null : c.ApplicationMessage?.ConvertPayloadToString();
                                    Debug.WriteLine($"Server Message: ClientId = {c.ClientId}, Topic = {c.ApplicationMessage?.Topic}, Payload = {Message}, QoS = {c.ApplicationMessage?.QualityOfServiceLevel}, Retain-Flag = {c.ApplicationMessage?.Retain}");
                                };
                MqttServer.ValidatingConnectionAsync += async c =>
                                {
                                    string Stopper = Codebook.CheckStringIdentifier;
                                    // Example: "abc" + identifier + "xyz" splits into ["abc",
                                    // "xyz"], giving additionalInfo "abc" and pw "xyz". With no
                                    // identifier, the whole password becomes pw.
                                    string[] tokens = c.Password.Split(new string[] { Stopper }, StringSplitOptions.None);
                                    string pw = "", additionalInfo = "";
                                    // Only exactly two parts count as info plus password. With
                                    // three or more parts, pw is the text before the first
                                    // identifier.
                                    if (tokens.Length == 2)
                                    {
                                        additionalInfo = tokens[0];
                                        pw = tokens[1];
                                    }
                                    else
                                    {
                                        pw = tokens[0];
                                    }
                                    if (CheckUserNameAndPassword == null)
                                    {
                                        if (codebook.CheckString != pw)
                                        {
                                            c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // The callback gets an empty additionalInfo when the
                                        // password had no identifier.
                                        if (!CheckUserNameAndPassword(c.UserName,additionalInfo))
                                        {
                                            c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword;
                                            return;
                                        }
                                        // Even when the callback accepts, the password part must
                                        // still match.
                                        if(codebook.CheckString != pw)
                                        {
                                            c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword;
                                            return;
                                        }
                                    }

                                    // Reached only when every check has passed.
                                    c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.Success;
                                    Debug.WriteLine($"Server New connection: ClientId = {c.ClientId}, Endpoint = {c.RemoteEndPoint}, Username = {c.UserName}, CleanSession = {c.CleanSession}");
                                };
                await MqttServer.StartAsync();
                if (MqttServer.IsStarted)
                {
                    Debug.WriteLine($"MQTT Server Started at port: {port}!");
                }
                else
                {
                    Debug.WriteLine("Broker: Something went wrong!");
                }
                // run until a server turning off request
                while (RunningState)
                {
                    // Blocks whichever thread runs the code after the await, checking the flag
                    // every 100 ms.
                    Thread.Sleep(100);
                }
                await MqttServer.StopAsync();
            }
            catch (Exception e)
            {
                // The error is logged but not rethrown; callers only see it as IsAlive turning
                // false.
                Console.WriteLine(e.Message);
                Debug.WriteLine("Broker has Terminated!!!!!!!!!!!!!!");
            }
            // Runs after both a normal stop and a caught exception.
            IsRunning = false;
        }

        /// <summary>
        /// Reads a flat JSON object of strings and uses only the SystemConst.SERVER_PORT entry. A
        /// missing key throws from the indexer, and this propagates out of the constructor.
        /// </summary>
        private void ParseConnecttionConfig(string Path)
        {
            if (System.IO.File.Exists(Path))
            {
                string Configtext = System.IO.File.ReadAllText(Path);
                var jsonDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Configtext);
                ServerPort = jsonDict[SystemConst.SERVER_PORT];
            }
            else
            {
                throw new System.IO.FileNotFoundException("Cannot find connection configuring file at " + Path);
            }
        }



    };
}
