/*
 * Holds a client ID, server IP and server port as settable strings, each null until assigned.
 */
namespace MqttNetWrapper
{
    public class ConnectionConfig
    {
        public ConnectionConfig()
        {

        }
        public string ClientID { get; set; }
        public string Server_IP { get; set; }
        public string Server_port { get; set; }
    }
}
