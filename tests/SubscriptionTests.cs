/*
 * Checks what subscriptions let through and what unsubscribing stops. An attribute-list
 * subscription delivers only the listed values. Removing attributes one by one narrows it and
 * finally stops it. Unsubscribing an interaction stops its deliveries, and UnsubscribeObject stops
 * new-object notices. Some codebook names cannot be subscribed, either as a whole class or as an
 * attribute. The subscription keeps its own copy of the attribute list, and a class unsubscribe
 * ends a whole-class subscription.
 */
using Xunit;
using static MqttNetWrapper.Tests.Platform;

namespace MqttNetWrapper.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public async Task NothingArrivesAfterUnsubscribing()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var inbox = new Inbox(platform.Join("subscriber"));
            var subscriber = inbox.Federate;
            publisher.DeclarePublishObjectAttribute("Vehicle");
            publisher.DeclarePublishInteraction("Alarm");
            // Only Speed and Name are subscribed, so the Owner value sent below is left out of
            // what arrives.
            await subscriber.SubscribeObjectAttribute("Vehicle", new List<string> { "Speed", "Name" });
            await subscriber.SubscribeInteraction("Alarm");

            await publisher.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1", "Name=a", "Owner=o"));
            Assert.Equal("attr Vehicle g Name=a,Speed=1", inbox.Next());
            // Removing Name leaves Speed subscribed, so the next update arrives with Speed alone.
            await subscriber.UnsubscribeClassAttribute("Vehicle", "Name");
            await publisher.UpdateObjectAttribute("Vehicle", "g", Values("Speed=2", "Name=b"));
            Assert.Equal("attr Vehicle g Speed=2", inbox.Next());
            await subscriber.UnsubscribeClassAttribute("Vehicle", "Speed");
            await subscriber.UnsubscribeInteraction("Alarm");

            await publisher.UpdateObjectAttribute("Vehicle", "g", Values("Speed=3"));
            await publisher.SendInteraction("Alarm", Values("Level=1", "Zone=z"));
            // Next with a 500 ms bound returns null when nothing arrives; the bound is short
            // because silence is the expected outcome.
            Assert.Null(inbox.Next(500));

            await subscriber.SubscribeObjectAttribute("Vehicle");
            // With an empty list, UnsubscribeObject stops the notice for the object registered
            // next, even though the whole class was just subscribed again.
            await subscriber.UnsubscribeObject("Vehicle", new List<string>());
            await publisher.RegisterObject("Vehicle");
            Assert.Null(inbox.Next(500));
        }

        [Fact]
        public async Task UnsubscribableOrUnknownNamesCannotBeSubscribed()
        {
            using var platform = new Platform();
            var federate = platform.Join("fed");
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeObjectAttribute("Building"));
            // Building cannot be subscribed as a whole class, but its Floors attribute can.
            await federate.SubscribeObjectAttribute("Building", "Floors");
            // Vehicle's Owner can be published, as other tests show, but subscribing to it throws,
            // and the unknown attribute Wings throws as well.
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeObjectAttribute("Vehicle", "Owner"));
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeObjectAttribute("Vehicle", "Wings"));
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeObjectAttribute("Ship"));
            // Audit is refused for subscription like the unknown Siren.
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeInteraction("Audit"));
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SubscribeInteraction("Siren"));
            // Unsubscribing from a class that is not known also throws.
            await Assert.ThrowsAnyAsync<Exception>(() => federate.UnsubscribeClassAttribute("Ship"));
        }

        [Fact]
        public async Task AttributeSubscriptionsKeepTheirOwnList()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var inbox = new Inbox(platform.Join("subscriber"));
            publisher.DeclarePublishObjectAttribute("Vehicle");

            var attributes = new List<string> { "Speed", "Name" };
            await inbox.Federate.SubscribeObjectAttribute("Vehicle", attributes);
            // The same list object is passed to subscribe and to unsubscribe, and removing all its
            // names leaves nothing subscribed, so the update below does not arrive.
            await inbox.Federate.UnsubscribeClassAttribute("Vehicle", attributes);
            await publisher.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1"));
            Assert.Null(inbox.Next(500));

            var speed = new List<string> { "Speed" };
            await inbox.Federate.SubscribeObjectAttribute("Vehicle", speed);
            await inbox.Federate.SubscribeObjectAttribute("Vehicle", "Name");
            // Adding Name to the subscription must leave the caller's speed list unchanged, so the
            // subscription holds its own list.
            Assert.Equal(new List<string> { "Speed" }, speed);
        }

        [Fact]
        public async Task UnsubscribedClassNoLongerPassesEveryAttribute()
        {
            using var platform = new Platform();
            var publisher = platform.Join("publisher");
            var inbox = new Inbox(platform.Join("subscriber"));
            publisher.DeclarePublishObjectAttribute("Vehicle");

            await inbox.Federate.SubscribeObjectAttribute("Vehicle");
            // After the whole-class subscription is removed, only the Speed attribute subscription
            // is left, so Name is filtered out of the update.
            await inbox.Federate.UnsubscribeClassAttribute("Vehicle");
            await inbox.Federate.SubscribeObjectAttribute("Vehicle", "Speed");
            await publisher.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1", "Name=a"));
            Assert.Equal("attr Vehicle g Speed=1", inbox.Next());
        }
    }
}
