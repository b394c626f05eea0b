/*
 * Checks object traffic between a publisher and subscribers. A registered object's guid arrives as
 * a "new" notice and its deletion arrives as a "del" notice. An attribute update reaches
 * subscribers of its class and of an ancestor class with every value. A subscriber that named
 * attributes gets only those values. Updates with an unknown attribute or class throw.
 */
using Xunit;
using static MqttNetWrapper.Tests.Platform;

namespace MqttNetWrapper.Tests
{
    public class ObjectTests
    {
        [Fact]
        public async Task RegisterAndDeleteReachTheSubscriber()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var inbox = new Inbox(platform.Join("subscriber"));
            await inbox.Federate.SubscribeObjectAttribute("Vehicle");
            publisher.DeclarePublishObjectAttribute("Vehicle");

            string guid = await publisher.RegisterObject("Vehicle");
            // RegisterObject returns the new object's guid as a parseable Guid string, and the
            // notices below carry that same string.
            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal($"new Vehicle {guid}", inbox.Next());
            await publisher.DeleteObject("Vehicle", guid);
            Assert.Equal($"del Vehicle {guid}", inbox.Next());
        }

        [Fact]
        public async Task UpdatesReachWholeClassAncestorAndAttributeSubscribers()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var whole = new Inbox(platform.Join("whole"));
            var ancestor = new Inbox(platform.Join("ancestor"));
            var some = new Inbox(platform.Join("some"));
            await whole.Federate.SubscribeObjectAttribute("Vehicle.Car");
            await ancestor.Federate.SubscribeObjectAttribute("Vehicle");
            await some.Federate.SubscribeObjectAttribute("Vehicle.Car", "Speed");
            publisher.DeclarePublishObjectAttribute("Vehicle.Car");

            // The guid "g1" was never registered, and the update is still delivered, so updates
            // are not tied to RegisterObject guids here.
            await publisher.UpdateObjectAttribute("Vehicle.Car", "g1", Values("Speed=3", "Doors=4"));

            Assert.Equal("attr Vehicle.Car g1 Doors=4,Speed=3", whole.Next());
            // The ancestor subscriber sees the update under the subclass name Vehicle.Car, not
            // under Vehicle.
            Assert.Equal("attr Vehicle.Car g1 Doors=4,Speed=3", ancestor.Next());
            // The subscriber that named only Speed receives just that value, so Doors is filtered
            // out for it.
            Assert.Equal("attr Vehicle.Car g1 Speed=3", some.Next());
            // Wings is not an attribute of Vehicle.Car, and Ship is not a known class, so both
            // updates throw.
            await Assert.ThrowsAnyAsync<Exception>(() => publisher.UpdateObjectAttribute("Vehicle.Car", "g1", Values("Wings=2")));
            await Assert.ThrowsAnyAsync<Exception>(() => publisher.UpdateObjectAttribute("Ship", "g1", Values("Speed=2")));
        }
    }
}
