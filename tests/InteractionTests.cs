/*
 * Checks that a declared Alarm interaction reaches a subscriber with its parameters. Sending also
 * throws unless the parameter names match the interaction's exactly, and it throws for an
 * interaction that is neither declared nor known.
 */
using Xunit;
using static MqttNetWrapper.Tests.Platform;

namespace MqttNetWrapper.Tests
{
    public class InteractionTests
    {
        [Fact]
        public async Task SendInteractionReachesTheSubscriberAndChecksParameters()
        {
            using var platform = new Platform();
            var sender = platform.Join("sender");
            var inbox = new Inbox(platform.Join("receiver"));
            await inbox.Federate.SubscribeInteraction("Alarm");
            sender.DeclarePublishInteraction("Alarm");

            await sender.SendInteraction("Alarm", Values("Level=2", "Zone=north"));
            // The expected text lists Level before Zone because Inbox sorts the parameters
            // ordinally by key, not because of the order in which they were sent.
            Assert.Equal("int Alarm Level=2,Zone=north", inbox.Next());

            // A missing parameter, an extra one and a renamed one each throw, so the set of names
            // must match exactly.
            await Assert.ThrowsAnyAsync<Exception>(() => sender.SendInteraction("Alarm", Values("Level=2")));
            await Assert.ThrowsAnyAsync<Exception>(() => sender.SendInteraction("Alarm", Values("Level=2", "Zone=north", "Extra=1")));
            await Assert.ThrowsAnyAsync<Exception>(() => sender.SendInteraction("Alarm", Values("Level=2", "Area=north")));
            await Assert.ThrowsAnyAsync<Exception>(() => sender.SendInteraction("Siren", Values("Level=2")));
        }
    }
}
