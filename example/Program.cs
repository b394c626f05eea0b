/*
 * Runs a demonstration of the whole platform: it starts a WrapperBroker from the codebook and
 * connection files beside the executable, then joins a publisher federate and a subscriber
 * federate to it. The subscriber's callbacks print every notice it gets. Its Vehicle and Alarm
 * subscriptions are awaited before the publisher declares anything and sends. The publisher
 * registers a Vehicle, updates two of its attributes, sends an Alarm and leaves. The program then
 * waits for the deletion notice before it stops the broker.
 */
using MqttNetWrapper;

// Starts a broker, joins two federates: one publishes a vehicle and an alarm, the other prints
// what it receives.
string codebook = Path.Combine(AppContext.BaseDirectory, "codebook.json");
string connection = Path.Combine(AppContext.BaseDirectory, "connection.json");

var broker = new WrapperBroker(codebook, connection);
broker.Start();
// A fixed one-second pause gives the broker time to start listening, because nothing here checks
// that it is ready.
Thread.Sleep(1000);

var publisher = new Federate();
var subscriber = new Federate();
var deleted = new ManualResetEventSlim();
subscriber.NotifyNewObject = (className, guid) => Console.WriteLine($"New object: {className} {guid}");
subscriber.RecieveObjectAttributes = (className, guid, attributes) =>
    Console.WriteLine($"Attributes of {className} {guid}: {string.Join(", ", attributes)}");
subscriber.RecieveInteraction = (name, parameters) => Console.WriteLine($"Interaction: {name} {string.Join(", ", parameters)}");
// Leaving deletes the publisher's registered objects, so this callback is what releases the wait
// further down.
subscriber.NotifyDelObject = (className, guid) => { Console.WriteLine($"Deleted object: {className} {guid}"); deleted.Set(); };
publisher.JoinPlaform(codebook, connection, "publisher");
subscriber.JoinPlaform(codebook, connection, "subscriber");
// Polls at most 50 times 100 ms, about 5 s, for both federates to connect, and carries on even if
// they have not.
for (int i = 0; i < 50 && !(publisher.IsConnected && subscriber.IsConnected); i++)
    Thread.Sleep(100);

await subscriber.SubscribeObjectAttribute("Vehicle");
await subscriber.SubscribeInteraction("Alarm");

publisher.DeclarePublishObjectAttribute("Vehicle");
publisher.DeclarePublishInteraction("Alarm");
string vehicle = await publisher.RegisterObject("Vehicle");
await publisher.UpdateObjectAttribute("Vehicle", vehicle, new Dictionary<string, string> { { "Speed", "12.5" }, { "Name", "Truck" } });
await publisher.SendInteraction("Alarm", new Dictionary<string, string> { { "Level", "3" } });
await publisher.LeavePlatform();

// Wait returns false after 5 s without the deletion notice, and that result is ignored.
deleted.Wait(5000);
broker.Stop();
// Stop does not wait for the broker to finish, so the loop polls IsAlive until it turns false.
while (broker.IsAlive)
    Thread.Sleep(100);
