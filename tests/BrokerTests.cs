/*
 * Checks who the broker admits. A federate is admitted only with a codebook identical to the
 * broker's, and an assigned CheckUserNameAndPassword callback decides, user by user, from the
 * credentials each federate sets before joining.
 */
using Xunit;

namespace MqttNetWrapper.Tests
{
    public class BrokerTests
    {
        [Fact]
        public void AdmitsOnlyTheSameCodebookAndStops()
        {
            using var platform = new Platform();
            Assert.True(platform.Broker.IsAlive);

            Assert.True(platform.Join("same").IsConnected);

            string other = Path.Combine(platform.Dir, "other.json");
            // The stranger's codebook is the broker's own with each "int" type string replaced by
            // "long", so one changed type is enough to be refused.
            File.WriteAllText(other, File.ReadAllText(platform.Codebook).Replace("\"int\"", "\"long\""));
            var stranger = platform.Join("other", other);
            Assert.False(stranger.IsConnected);

            platform.Broker.Stop();
            Assert.True(Platform.Until(() => !platform.Broker.IsAlive));
        }

        [Fact]
        public void CheckUserNameAndPasswordDecidesAdmission()
        {
            var seen = new List<string>();
            using var platform = new Platform((user, password) =>
            {
                // The lock keeps the list consistent if the broker runs the callback on another
                // thread than the test.
                lock (seen) seen.Add(user + ":" + password);
                return password == "secret";
            });

            var alice = platform.Join("alice", setup: f => f.SetUserNameAndPassword("alice", "secret"));
            var bob = platform.Join("bob", setup: f => f.SetUserNameAndPassword("bob", "guess"));

            Assert.True(alice.IsConnected);
            // Join returns only after its 5 s wait runs out for a refused federate, so this check
            // follows that wait.
            Assert.False(bob.IsConnected);
            Assert.Contains("alice:secret", seen);
            Assert.Contains("bob:guess", seen);
        }
    }
}
