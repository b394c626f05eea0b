/*
 * Checks joining and leaving. The client id comes from the config's ClientID unless a uid is
 * passed. Joining throws without any id, for a missing config file, or when the federate is
 * already connected. Leaving deletes the federate's registered objects before it disconnects, and
 * both a left federate and a stopped broker can be started again.
 */
using Xunit;

namespace MqttNetWrapper.Tests
{
    public class JoinLeaveTests
    {
        [Fact]
        public void ClientIdComesFromTheConfigUnlessAUidIsGiven()
        {
            using var platform = new Platform();
            // With a null uid the federate connects under the config's ClientID, which the
            // Platform config sets to "fed".
            var first = platform.Join(null);
            var withUid = platform.Join("other");
            Assert.True(first.IsConnected && withUid.IsConnected);

            // A second client with the config's ClientID takes the first one's session over.
            var second = platform.Join(null);
            Assert.True(second.IsConnected);
            // Only the federate that shared the ClientID loses its connection, within Until's 5 s
            // bound, and the federate with its own uid stays connected.
            Assert.True(Platform.Until(() => !first.IsConnected));
            Assert.True(withUid.IsConnected);
        }

        [Fact]
        public void JoinRefusesMissingIdMissingFileAndASecondJoin()
        {
            using var platform = new Platform();
            // This config has no ClientID and Join gets no uid, so there is no client id and
            // joining throws.
            string noId = platform.WriteConfig("noid.json", "{ \"Server_IP\": \"127.0.0.1\", \"Server_port\": \"" + platform.Port + "\" }");
            Assert.ThrowsAny<Exception>(() => new Federate().JoinPlaform(platform.Codebook, noId));
            // A config path that does not exist fails specifically with FileNotFoundException
            // rather than some other exception.
            Assert.Throws<FileNotFoundException>(() => new Federate().JoinPlaform(platform.Codebook, Path.Combine(platform.Dir, "none.json")));

            var federate = platform.Join("fed");
            // The second join throws and leaves the existing connection in place, as the next
            // assertion shows.
            Assert.ThrowsAny<Exception>(() => federate.JoinPlaform(platform.Codebook, platform.Config));
            Assert.True(federate.IsConnected);
        }

        [Fact]
        public async Task LeaveDeletesRegisteredObjectsAndDisconnects()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var subscriber = platform.Join("subscriber");
            var inbox = new Inbox(subscriber);
            await subscriber.SubscribeObjectAttribute("Vehicle");
            publisher.DeclarePublishObjectAttribute("Vehicle");
            string first = await publisher.RegisterObject("Vehicle");
            string second = await publisher.RegisterObject("Vehicle");
            Assert.Equal($"new Vehicle {first}", inbox.Next());
            Assert.Equal($"new Vehicle {second}", inbox.Next());

            await publisher.LeavePlatform();

            // The two deletion notices may arrive in either order, so both lines are taken first
            // and then checked with Contains.
            var deleted = new[] { inbox.Next(), inbox.Next() };
            Assert.Contains($"del Vehicle {first}", deleted);
            Assert.Contains($"del Vehicle {second}", deleted);
            Assert.True(Platform.Until(() => !publisher.IsConnected));
        }

        [Fact]
        public async Task LeftFederateRejoinsAndStoppedBrokerRestarts()
        {
            using var platform = new Platform();
            var federate = platform.Join("fed");
            await federate.LeavePlatform();
            Assert.True(Platform.Until(() => !federate.IsConnected));

            platform.Broker.Stop();
            Assert.True(Platform.Until(() => !platform.Broker.IsAlive));
            // Restarts the same broker object on the same port, and Platform.Start waits until the
            // port accepts connections.
            platform.Start();
            Assert.True(platform.Broker.IsAlive);

            // The same Federate object that left earlier can join again.
            federate.JoinPlaform(platform.Codebook, platform.Config, "fed");
            Assert.True(Platform.Until(() => federate.IsConnected));
        }
    }
}
