/*
 * Shared strings that serve as topic roots and purpose segments, as the payload key carrying an
 * object's id, and as keys read from the connection config JSON.
 */
namespace MqttNetWrapper {
  public class SystemConst {
    private SystemConst() { }
    //System constants for managing attribute/class/interaction 
    public static readonly string OBJECT = "HLARootObject";
    public static readonly string INTERACTION = "HLARootInteraction";
    public static readonly string REGISTEROBJECT = "RegisterObject";
    public static readonly string DELETEOBJECT = "DeleteObject";
    public static readonly string SENDINTERATION = "SendInteraction";
    public static readonly string UPDATEOBJECTATTRIBUTE = "UpdateObjectAttribute";
    public static readonly string UPDATESINGLEOBJECTATTRIBUTE = "UpdateSingleObjectAttribute";
    /// <summary>
    /// Never sent as a segment itself, since the topic builders swap it for a "#" or "+" wildcard.
    /// </summary>
    public static readonly string SUBSCRIBE = "Subscribe";
    public static readonly string GUID = "GUID";

    public static readonly string SERVER_IP = "Server_IP";
    public static readonly string SERVER_PORT = "Server_port";
    public static readonly string CLIENTID = "ClientID";
  }
}
