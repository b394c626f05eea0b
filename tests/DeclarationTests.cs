/*
 * Checks that publish declarations decide what a federate may register, update and send. Before
 * any declaration, or after undeclaring, RegisterObject, UpdateObjectAttribute and SendInteraction
 * throw. A whole-class declaration covers subclasses and every attribute, while a declaration with
 * named attributes covers only those names. Repeated declarations are not counted, and names
 * missing from the codebook cannot be declared.
 */
using Xunit;
using static MqttNetWrapper.Tests.Platform;

namespace MqttNetWrapper.Tests
{
    public class DeclarationTests
    {
        [Fact]
        public async Task DeclarationsPermitAndUndeclarationsRefuse()
        {
            using var platform = new Platform();
            var federate = platform.Join("fed");

            await Assert.ThrowsAnyAsync<Exception>(() => federate.RegisterObject("Vehicle"));
            federate.DeclarePublishObjectAttribute("Vehicle");
            await federate.RegisterObject("Vehicle");
            // A declaration of Vehicle also covers the subclass Vehicle.Car, including an update
            // that sets Car's Doors attribute.
            await federate.RegisterObject("Vehicle.Car");
            await federate.UpdateObjectAttribute("Vehicle.Car", "g", Values("Doors=4", "Speed=1"));
            federate.UndeclarePublishObjectAttribute("Vehicle");
            await Assert.ThrowsAnyAsync<Exception>(() => federate.RegisterObject("Vehicle"));

            // After this, only Speed and Name may be updated, and registering is refused because
            // the class is no longer declared as a whole.
            federate.DeclarePublishObjectAttribute("Vehicle", new List<string> { "Speed", "Name" });
            await federate.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1", "Name=a"));
            await Assert.ThrowsAnyAsync<Exception>(() => federate.UpdateObjectAttribute("Vehicle", "g", Values("Owner=b")));
            await Assert.ThrowsAnyAsync<Exception>(() => federate.RegisterObject("Vehicle"));
            // Undeclaring one name removes only that attribute, and Speed stays declared.
            federate.UndeclarePublishObjectAttribute("Vehicle", "Name");
            await Assert.ThrowsAnyAsync<Exception>(() => federate.UpdateObjectAttribute("Vehicle", "g", Values("Name=a")));
            // Declaring a single attribute adds it to the remaining list, giving Speed and Owner.
            federate.DeclarePublishObjectAttribute("Vehicle", "Owner");
            await federate.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1", "Owner=b"));

            federate.DeclarePublishInteraction("Alarm");
            await federate.SendInteraction("Alarm", Values("Level=1", "Zone=z"));
            federate.UndeclarePublishInteraction("Alarm");
            await Assert.ThrowsAnyAsync<Exception>(() => federate.SendInteraction("Alarm", Values("Level=1", "Zone=z")));
        }

        [Fact]
        public async Task AttributeDeclaredTwiceIsUndeclaredOnce()
        {
            using var platform = new Platform();
            var federate = platform.Join("fed");
            federate.DeclarePublishObjectAttribute("Vehicle", "Speed");
            // A second identical declaration is not counted, so the single undeclare below removes
            // Speed completely.
            federate.DeclarePublishObjectAttribute("Vehicle", "Speed");
            federate.UndeclarePublishObjectAttribute("Vehicle", "Speed");
            await Assert.ThrowsAnyAsync<Exception>(() => federate.UpdateObjectAttribute("Vehicle", "g", Values("Speed=1")));
        }

        [Fact]
        public void UnknownNamesCannotBeDeclared()
        {
            using var platform = new Platform();
            var federate = platform.Join("fed");
            Assert.ThrowsAny<Exception>(() => federate.DeclarePublishObjectAttribute("Ship"));
            Assert.ThrowsAny<Exception>(() => federate.DeclarePublishObjectAttribute("Vehicle", "Wings"));
            // Speed is known, but the single unknown name Wings is enough for the whole call to
            // throw.
            Assert.ThrowsAny<Exception>(() => federate.DeclarePublishObjectAttribute("Vehicle", new List<string> { "Speed", "Wings" }));
            Assert.ThrowsAny<Exception>(() => federate.DeclarePublishInteraction("Siren"));
        }
    }
}
