/*
 * Tracks guid-to-class-name pairs keyed by guid; both getters return copies, so later adds or
 * removes don't change what a caller already holds.
 */
using System.Collections.Generic;
using System.Linq;

namespace MqttNetWrapper.Managers
{
    class ObjectManager
    {
        private Dictionary<string, string> CreatedObjects;
        public ObjectManager()
        {
            CreatedObjects = new Dictionary<string, string>();
        }

        /// <summary>
        /// Throws if the guid is already present, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void Add(string className, string guid) => CreatedObjects.Add(guid, className);

        /// <summary>
        /// Only the guid is used; an unknown guid does nothing.
        /// </summary>
        public void Remove(string className, string guid) => CreatedObjects.Remove(guid);

        public List<string> GetGuids() => CreatedObjects.Keys.ToList();

        public Dictionary<string, string> GetGuidClassNames() => new Dictionary<string, string>(CreatedObjects);

        public void Clear() => CreatedObjects.Clear();
    }
}
