using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Exceptions;
using MQTTnet.Packets;
using MqttNetWrapper.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;



namespace MqttNetWrapper {

  /// <summary>
  /// Joins the platform over MQTT: JoinPlaform starts a background thread that connects, and the
  /// Declare and Subscribe calls record what this participant may publish and wants to receive.
  /// Publishing and subscribing need a connected Client, so call them only after IsConnected turns
  /// true.
  /// </summary>
  public class Federate {

    //MQTT Client
    private IMqttClient Client;

    private ConnectionConfig connectionConfig;
    private string ClientID;
    private string ServerIP;
    private string ServerPort;

    //Related to declarations/subscriptions
    private Codebook Codebook;

    //Keeps track of the relevant topics to publish to
    private List<string> DeclaredObject;
    private List<string> DeclaredInteraction;
    /// <summary>
    /// Maps a class name to the attribute names declared for publishing. A class stays as a key
    /// only while its list is non-empty.
    /// </summary>
    private Dictionary<string, List<string>> DeclaredAttribute;
    private List<string> SubscribedObject;
    /// <summary>
    /// Maps a class name to the attribute names wanted from incoming updates. One broker
    /// subscription covers all of a class's attributes, and the list is used to filter the payload.
    /// </summary>
    private Dictionary<string, List<string>> SubscribedAttribute;

    /// <summary>
    /// Made anew by each JoinPlaform, since a Thread cannot be started twice.
    /// </summary>
    private Thread WorkThread;

    private string UserName;
    private string Password;

    //Notifies RecieveInteraction or CreateInstanceObject/DestroyInstanceObject
    public Action<string, Dictionary<string, string>> RecieveInteraction;
    public Action<string, string> NotifyNewObject;
    public Action<string, string> NotifyDelObject;
    public Action<string, string, Dictionary<string, string>> RecieveObjectAttributes;

    //----------------------------
    private bool RunningState = false;
    private bool IsRunning = false;
    private readonly string REGISTEROBJECT = SystemConst.REGISTEROBJECT;
    private readonly string DELETEOBJECT = SystemConst.DELETEOBJECT;
    private readonly string UPDATEOBJECTATTRIBUTE = SystemConst.UPDATEOBJECTATTRIBUTE;
    private readonly string UPDATESINGLEOBJECTATTRIBUTE = SystemConst.UPDATESINGLEOBJECTATTRIBUTE;
    private readonly string OBJECT = SystemConst.OBJECT;
    private readonly string INTERACTION = SystemConst.INTERACTION;
    private readonly string SUBSCRIBE = SystemConst.SUBSCRIBE;
    private readonly string SENDINTERACTION = SystemConst.SENDINTERATION;
    private readonly string GUID = SystemConst.GUID;

    public bool IsConnected = false;
    private ObjectManager objectManager = new ObjectManager();

    private bool IsDeclaredObject(string classTypeName) {
      return DeclaredObject.Contains(classTypeName);
    }
    private bool IsDeclaredEvent(string eventTypeName) {
      return DeclaredInteraction.Contains(eventTypeName);
    }

    private bool IsDeclaredAttribute(string classTypeName, string attributeName) {
      return DeclaredAttribute.ContainsKey(classTypeName) && DeclaredAttribute[classTypeName].Contains(attributeName);
    }

    private string Dict2Str(Dictionary<string, string> dict) {
      return JsonConvert.SerializeObject(dict, Formatting.Indented);
    }
    private Dictionary<string,string> Str2Dict(string str) {
      return JsonConvert.DeserializeObject<Dictionary<string, string>>(str);
    }

    public Federate() {

      //Unity has issues with stripping constructors apperantly
      var meh = new ConnectionConfig();
      meh.ClientID = "make_unity_not_stripping_this";

      connectionConfig = new ConnectionConfig();

      UserName = "";
      Password = "";

      DeclaredObject = new List<string>();
      DeclaredInteraction = new List<string>();
      DeclaredAttribute = new Dictionary<string, List<string>>();
      SubscribedObject = new List<string>();
      SubscribedAttribute = new Dictionary<string, List<string>>();

      // Starts the callbacks as no-ops so incoming messages can invoke them unguarded.
      // RecieveInteraction is left null and throws when an interaction arrives before a handler is
      // set.
      NotifyNewObject = (_, __) => { };
      NotifyDelObject = (_, __) => { };
      RecieveObjectAttributes = (_, __, ___) => { };
    }

    /// <summary>
    /// Set up the username and password for connection the server 
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    public void SetUserNameAndPassword(string username, string password) {

      UserName = username;
      Password = password;
    }

    /// <summary>
    ///  Join the platform, using codebook and connection file. This method will also set the connection and client ID
    /// </summary>
    /// <param name="codebookPath"></param>
    /// <param name="connectionConfigPath"></param>
    /// <param name="uid">If uid is provided this will be used instead of providing the uid from connection config</param>
    public void JoinPlaform(string codebookPath, string connectionConfigPath, string uid = null) {

      // Rejects a second join while the first is still active.
      if (RunningState) {
        throw new AlreadyRunning();
      }
      Codebook = new Codebook(codebookPath);
      // Must run before the ClientID choice below, since it fills connectionConfig.ClientID from
      // the file. An explicit uid takes precedence over it.
      ParseConnecttionConfig(connectionConfigPath);
      if (!String.IsNullOrWhiteSpace(uid)) {
        this.ClientID = uid;
      }
      else if(!String.IsNullOrWhiteSpace(connectionConfig.ClientID)) { 
        this.ClientID = connectionConfig.ClientID;
      }
      else {
        throw new ClientIDIsNull();
      }
      ServerIP = connectionConfig.Server_IP;
      ServerPort = connectionConfig.Server_port;
      RunningState = true;

      WorkThread = new Thread(CreateClientAsync);
      WorkThread.IsBackground = true;
      // Returns at once. Connecting happens on the worker thread, so the Client is not ready yet
      // when this returns.
      WorkThread.Start();
    }

    /// <summary>
    /// Leave the platform. Delete registered objects, disconnect from the server... 
    /// </summary>
    /// <returns></returns>
    public async Task LeavePlatform() {

      // Runs before the disconnect so that each delete notice still reaches the broker. This only
      // holds if the manager returns a copy, because DeleteObject removes entries during the loop.
      foreach (KeyValuePair<string, string> kp in objectManager.GetGuidClassNames()) {
         await DeleteObject(kp.Value, kp.Key);
      }
      await Client.DisconnectAsync();

      DeclaredObject.Clear();
      DeclaredInteraction.Clear();
      DeclaredAttribute.Clear();
      SubscribedObject.Clear();
      SubscribedAttribute.Clear();

      NotifyNewObject = (_, __) => { };
      NotifyDelObject = (_, __) => { };
      RecieveObjectAttributes = (_, __, ___) => { };

      // Ends the worker loop. The thread then exits after its next 100 ms sleep.
      RunningState = false;
    }

    #region Subscriptions

    #region SubsribeObjectAttributes

    /// <summary>
    ///  
    /// Make the federate subscribes to the given class and its attribute(s).
    /// 
    /// If attributes are not given, subscribe to the class itself instead.
    /// Note that class and its attribute(s) must be defined in the codebook and must also be subscribable.
    ///  
    /// </summary>
    /// <param name="className">class' name which will exist after call.</param>
    /// <param name="attributeNames">attributes to be subscribed to and must be existing in codebook</param>
    /// <returns name="Task"> </returns>
    public async Task SubscribeObjectAttribute(string className, string objectAttribute) {
      await SubscribeObject(className, new List<string>() { objectAttribute });
    }
    public async Task SubscribeObjectAttribute(string className, List<string> objectAttributes) {
      await SubscribeObject(className, objectAttributes);
    }

    public async Task SubscribeObjectAttribute(string className) {
      await SubscribeObject(className, new List<string>());
    }

    /// <summary>
    ///  
    /// Make the federate subscribes to the given class and its attribute(s).
    /// 
    /// If attributes are not given, subscribe to the class itself instead.
    /// Note that class and its attribute(s) must be defined in the codebook and must also be subscribable.
    ///  
    /// </summary>
    /// <param name="classTypeName">class' name which will exist after call.</param>
    /// <param name="attributeNames">attributes to be subscribed to and must be existing in codebook</param>
    /// <returns name="Task"> </returns>
    private async Task SubscribeObject(string classTypeName, List<string> attributeNames) {

      // Check codebook here

      if (!Codebook.ContainObject(classTypeName)) {
        throw new ClassOrArgumentNotFound(classTypeName);
      }
      // A class that is not subscribable on its own may still be subscribed through subscribable
      // attributes.
      if (!Codebook.IsSubscribableObject(classTypeName) && attributeNames.Count == 0) {
        throw new NotSubscribable(classTypeName);
      }
      if (!Client.IsConnected) {
        throw new NotConnected(); 
      }
      // Every attribute is checked before anything is subscribed, so one bad name leaves no
      // partial state behind.
      if (attributeNames.Count > 0) {
        foreach (string attName in attributeNames) {
          if (!Codebook.ContainAttribute(classTypeName, attName))
            throw new ClassOrArgumentNotFound(classTypeName, attName);
          if (!Codebook.IsSubscribableAttribute(classTypeName, attName))
            throw new NotSubscribable(classTypeName, attName);
        }
      }
      

      // Subcribe logic

      if (attributeNames.Count == 0) {
        string topic = new TopicBuilder(classTypeName).BuildObjectTopic(SUBSCRIBE);
        await Client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).Build());
        Console.WriteLine("### " + ClientID + " has subscribed from topic " + topic + " ###");
        SubscribedObject.Add(classTypeName);
      }
        else {
        // Only the first attribute subscription for a class goes to the broker. Later calls only
        // widen the local filter list, because the "+" topic already covers every attribute.
        if (!SubscribedAttribute.ContainsKey(classTypeName)) {

          // Keeps a copy, so the caller's list and the filter do not change each other.
          SubscribedAttribute.Add(classTypeName, new List<string>(attributeNames));
          string topic = new TopicBuilder(classTypeName).BuildAttributeTopic(SUBSCRIBE);
          await Client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).Build());
        }
        else {
          foreach (string attName in attributeNames) {
            if (!SubscribedAttribute[classTypeName].Contains(attName))
              SubscribedAttribute[classTypeName].Add(attName);
          }
        }
      }
    }
    #endregion

    #region UnsubscribeClass

    /// <summary>
    /// 
    /// Unsubscibe a class from current message broker.
    /// 
    /// If attribute names are not given, unsubscribe the class itself.
    /// Note that attribute name(s) must exist.
    /// 
    /// </summary>
    /// <param name="attributeNames">names of the attribute to be unsubscribed from</param>
    /// <returns name="Task"></returns>
    public async Task UnsubscribeClassAttribute(string className) {
      await UnsubscribeObject(className, new List<string>());
    }
    public async Task UnsubscribeClassAttribute(string className, string attributeName) {
      await UnsubscribeObject(className, new List<string>() { attributeName });
    }
    public async Task UnsubscribeClassAttribute(string className, List<string> attributeNames) {
      await UnsubscribeObject(className, attributeNames);
    }
    /// <summary>
    /// 
    /// Unsubscibe a class from current message broker.
    /// 
    /// If attribute names are not given, unsubscribe the class itself.
    /// Note that attribute name(s) must exist.
    /// 
    /// </summary>
    /// <param name="attributeNames">names of the attribute to be unsubscribed from</param>
    /// <returns name="Task"></returns>
    public async Task UnsubscribeObject(string className, List<string> attributeNames) {

      if (!Codebook.ContainObject(className)) {
        throw new ClassOrArgumentNotFound(className);
      }
      if (String.IsNullOrEmpty(className)) {
        throw new ArgumentNullException();
      }

      if (attributeNames.Count > 0) {
        foreach (string attr in attributeNames) {
          if (!Codebook.ContainAttribute(className, attr))
            throw new ClassOrArgumentNotFound(className, attr);
        }
      }
      if (attributeNames.Count == 0) {
        string topic = new TopicBuilder(className).BuildObjectTopic(SUBSCRIBE);
        Console.WriteLine(ClientID + " Unsubscribe from topic: " + className);
        await Client.UnsubscribeAsync(topic);
        SubscribedObject.Remove(className);
      }
      else if (SubscribedAttribute.ContainsKey(className)) {
        foreach (string attName in attributeNames) {
          if (SubscribedAttribute[className].Contains(attName))
            SubscribedAttribute[className].Remove(attName);
        }
        if (SubscribedAttribute[className].Count == 0) {
          SubscribedAttribute.Remove(className);
          string topic = new TopicBuilder(className).BuildAttributeTopic(SUBSCRIBE);
          await Client.UnsubscribeAsync(topic);
        }
      }
    }
    #endregion

    #region Subscribe/Unsubcribe Interaction
    /// <summary>
    /// 
    /// Subscribe to a interaction from the current broker.
    /// Note that interaction must exist in the codebook and it also must be subscribable.
    /// 
    /// </summary>
    /// <param name="interactionName">interaction to be subscribed to from which can be found from codebook</param>
    /// <returns name="Task"></returns>
    public async Task SubscribeInteraction(string interactionName) {
      if (!Codebook.ContainInteration(interactionName)) {
        throw new Exception("Interaction: " + interactionName + "is not in the codebook!");
      }
      if (!Codebook.IsSubscribableInteraction(interactionName)) {
        throw new Exception("Interaction: " + interactionName + " is not subscribable!");
      }
      // When not connected, this only logs, whereas SubscribeObject throws NotConnected.
      if (Client.IsConnected) {
        string topic = new TopicBuilder(interactionName).BuildInteractionTopic(SUBSCRIBE);
        await Client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).Build());
        Console.WriteLine("### " + ClientID + " has subscribed from topic " + interactionName + " ###");
      }
      else {
        Console.WriteLine(ClientID + " has not yet connected. Subscribing to topic " + interactionName + " failed.");
      }
    }

    /// <summary>
    /// 
    ///  
    /// Unsubscibe from a interaction from the current message broker.
    /// Note that interaction must be subscribed to before use.
    ///  
    /// </summary>
    /// <param name="interactionName">interaction to be unsubscribed to from which can be found from codebook and it also must be subscribable.</param>
    /// <returns name="Task"></returns>
    public async Task UnsubscribeInteraction(string interactionName) {
      if (!String.IsNullOrEmpty(interactionName)) {
        string topic = new TopicBuilder(interactionName).BuildInteractionTopic(SUBSCRIBE);
        Console.WriteLine(ClientID + " Unsubscribe from topic: " + interactionName);
        await Client.UnsubscribeAsync(topic);
      }
      else {
        Console.WriteLine(ClientID + " Unable to unsubscribe from topic: " + interactionName);
      }
    }

    #endregion

    #endregion

    #region Publish Declarations

    public void DeclarePublishObjectAttribute(string className) {
      PrivateDeclarePubishObjectAttribute(className, new List<string>());
    }
    public void DeclarePublishObjectAttribute(string className, string attributeName) {
      PrivateDeclarePubishObjectAttribute(className, new List<string>() {attributeName});
    }
    public void DeclarePublishObjectAttribute(string className, List<string> attributeNames) {
      PrivateDeclarePubishObjectAttribute(className, attributeNames);
    }
    /// <summary>
    ///  
    /// Add a class to declared objects and its attribute(s) to declared attributes.
    /// If attribute(s) is/are not given, the class itself is added.
    /// 
    /// </summary>
    /// <param name="className"></param>
    /// <param name="attributeNames"></param>
    private void PrivateDeclarePubishObjectAttribute(string className, List<string> attributeNames) {
      if (!Codebook.ContainObject(className))
        throw new ClassOrArgumentNotFound(className);
      if (attributeNames.Count > 0) {
        foreach (string att in attributeNames) {
          if (!Codebook.ContainAttribute(className, att))
            throw new ClassOrArgumentNotFound(className, att);
        }
      }
      // Re-declaring a class or an attribute is a no-op.
      if (attributeNames.Count == 0 && !IsDeclaredObject(className)) {
        DeclaredObject.Add(className);
      }
      else {
        foreach (String attName in attributeNames) {
          if (IsDeclaredAttribute(className, attName))
            continue;
          if (DeclaredAttribute.ContainsKey(className))
            DeclaredAttribute[className].Add(attName);
          else
            DeclaredAttribute.Add(className, new List<String> { attName });
        }
      }
    }

    public void UndeclarePublishObjectAttribute(string className) {
      PrivateUndeclarePublishObjectAttribute(className, new List<string>());
    }    

    public void UndeclarePublishObjectAttribute(string className, string attributeName) {
      PrivateUndeclarePublishObjectAttribute(className, new List<string> { attributeName });
    }    

    public void UndeclarePublishObjectAttribute(string className, List<string> attributeNames) {
      PrivateUndeclarePublishObjectAttribute(className, attributeNames);
    }    
    /// <summary>
    /// 
    /// Remove a class from declared objects and its attribute(s) to declared attributes.
    /// If attribute(s) is/are not given, the class itself is removed.
    /// 
    /// </summary>
    /// <param name="className"></param>
    /// <param name="attributeNames"></param>
    private void PrivateUndeclarePublishObjectAttribute(string classTypeName, List<string> attributeNames) {
      if (attributeNames.Count == 0 && IsDeclaredObject(classTypeName)) {
        DeclaredObject.Remove(classTypeName);
      }
      else if (attributeNames.Count > 0) {
        foreach (String attName in attributeNames) {
          if (IsDeclaredAttribute(classTypeName, attName)) {
            DeclaredAttribute[classTypeName].Remove(attName);
            // Drops an emptied class entry so that the ContainsKey checks elsewhere stay accurate.
            if (DeclaredAttribute[classTypeName].Count == 0)
              DeclaredAttribute.Remove(classTypeName);
          }
        }
      }
    }

    /// <summary>
    /// 
    /// Add an interaction to declared interactions.
    /// Note that interaction must exist in the codebook
    /// 
    /// </summary>
    /// <param name="interactionName"></param>
    public void DeclarePublishInteraction(string interactionName) {
      if (!Codebook.ContainInteration(interactionName))
        throw new ClassOrArgumentNotFound(interactionName);
      if (!IsDeclaredEvent(interactionName))
        DeclaredInteraction.Add(interactionName);
    }
     /// <summary>
     /// 
     /// Remove a interaction from declared interactions.
     /// 
     /// </summary>
     /// <param name="interactionName"></param>
    public void UndeclarePublishInteraction(string interactionName) {
      if (IsDeclaredEvent(interactionName))
        DeclaredInteraction.Remove(interactionName);
    }
    #endregion


    #region PubliAPI
    /// <summary>
    /// 
    ///  
    /// Send an interaction to broker on the relevant topic 
    ///  
    /// </summary>
    /// <param name="interactionName">Interaction's name. Must exist in the codebook</param>
    /// <param name="argumentDict">(parameter, value) dictionary to be sent to the current broker</param>
    /// <returns></returns>
    public async Task SendInteraction(string interactionName, Dictionary<string, string> argumentDict) {
      if (!Codebook.ContainInteration(interactionName))
        throw new ClassOrArgumentNotFound(interactionName);
      if (!Codebook.IsParameterValid(interactionName, argumentDict))
        throw new ParameterInvalid(interactionName);
      if (!IsDeclaredEvent(interactionName))
        throw new NotDeclared(interactionName);

        string payload = Dict2Str(argumentDict);
        await PublishAsync(new TopicBuilder(interactionName).BuildInteractionTopic(SENDINTERACTION), payload);   
    }
    /// <summary>
    /// Register an object of the type className. A guid for the object is generated and given back to the federate
    /// </summary>
    /// <param name="className"></param>
    /// <returns></returns>
    public async Task<string> RegisterObject(string className) {
      // A declared ancestor class also permits registering its subclasses, using the two-argument
      // ContainObject.
      if (!IsDeclaredObject(className) && !DeclaredObject.Any(d => Codebook.ContainObject(d, className))) {
        throw new NotDeclared(className);
      }
      // The GUID is recorded locally before publishing, so LeavePlatform can delete objects whose
      // publish failed.
      Guid guid = Guid.NewGuid();
      objectManager.Add(className, guid.ToString());

      await PublishAsync(new TopicBuilder(className).BuildObjectTopic(REGISTEROBJECT), guid.ToString());

      return guid.ToString();
    }

    /// <summary>
    /// 
    /// Delete an object from the current broker.
    /// 
    /// </summary>
    /// <param name="className"></param>
    /// <param name="guid"></param>
    /// <returns></returns>
    public async Task DeleteObject(string className, string guid) {    
      // No declaration or codebook check is made here. This lets LeavePlatform delete every
      // tracked object.
      objectManager.Remove(className, guid);
      await PublishAsync(new TopicBuilder(className).BuildObjectTopic(DELETEOBJECT), guid);
    }
    /// <summary>
    /// 
    /// Update an object's attribute(s) and publish to the current broker.
    ///  
    /// </summary>
    /// <param name="className"></param>
    /// <param name="guid"></param>
    /// <param name="attributeDict"></param>
    /// <returns></returns>
    public async Task UpdateObjectAttribute(string className, string guid, Dictionary<string,string> attributeDict) {
      if (!Codebook.ContainObject(className))
        throw new ClassOrArgumentNotFound(className);
      if (!Codebook.IsAttributesValid(className, attributeDict))
        throw new AttributeInvalid(className);
      // Declaring the class, or one of its ancestors, allows all attributes. Otherwise each key
      // must be declared on its own.
      if (!IsDeclaredObject(className) && !DeclaredObject.Any(d => Codebook.ContainObject(d, className))) {
        foreach (string attr in attributeDict.Keys) {
          if (!IsDeclaredAttribute(className, attr))
            throw new NotDeclared(className, attr);
        }
      }

      // Copies the dictionary so that the caller's dictionary does not get the GUID key. Add
      // throws if the caller already supplied a "GUID" key.
      Dictionary <string,string> payload = new Dictionary<string, string>(attributeDict);
      payload.Add(GUID, guid.ToString());

      await PublishAsync(new TopicBuilder(className).BuildObjectTopic(UPDATEOBJECTATTRIBUTE), Dict2Str(payload));     
    }
    #endregion

    /// <summary>
    /// Utility method that publishes a message on the given topic to the broker.
    /// 
    /// </summary>
    /// <param name="topic"></param>
    /// <param name="payload"></param>
    /// <returns></returns>
    private async Task PublishAsync(string topic,string payload) {
      // This only logs. With a null Client the publish below still throws a
      // NullReferenceException.
      try {
        if (Client == null)
          throw new Exception("Client is null, please use CreateClientAsync() to create it first.");
      }
      catch(Exception e) {
        Console.WriteLine(e.Message);
      }

      var message = new MqttApplicationMessageBuilder()
        .WithTopic(topic)
        .WithPayload(payload)
        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
        .Build();
      try {
        await Client.PublishAsync(message, CancellationToken.None);
      }
      catch (MqttProtocolViolationException e) {
        Console.WriteLine(e.Message);
      }
    }

    /// <summary>
    /// Parse the connection config file into a ConnectionConfig object
    /// </summary>
    /// <param name="Path"></param>
    private void ParseConnecttionConfig(string Path) {
      if (File.Exists(Path)) {
        string json = File.ReadAllText(Path);
        Dictionary<string, string> configDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        // Server_IP and Server_port must be present, or the indexer throws KeyNotFoundException.
        // ClientID is optional.
        ServerIP = configDict[SystemConst.SERVER_IP];
        ServerPort  = configDict[SystemConst.SERVER_PORT];
        if (configDict.ContainsKey(SystemConst.CLIENTID)) {
          this.ClientID = configDict[SystemConst.CLIENTID];
          this.connectionConfig.ClientID = ClientID;
        }
          this.connectionConfig.Server_IP = ServerIP;
          this.connectionConfig.Server_port = ServerPort;
      } else {
        throw new FileNotFoundException("Cannot find connection configuring file at " + Path);
      }
    }

    /// <summary>
    /// This method should only be used for starting a new thread to execute this subroutine
    /// </summary>
    private void CreateClientAsync() {
      IsRunning = true;
      try {
        // Create a new MQTT client.
        var factory = new MqttClientFactory();
        this.Client = factory.CreateMqttClient();

        // Use builder classes where possible in this project.
        var options = new MqttClientOptionsBuilder()
        .WithClientId(ClientID)
        .WithCredentials(UserName, Password + Codebook.CheckStringIdentifier + Codebook.CheckString)
        .WithTcpServer(ServerIP, Int32.Parse(ServerPort))
        .WithCleanSession(true)
        .Build();

        Client.ConnectedAsync += async e => {
          Console.WriteLine("### " + ClientID + " HAS CONNECTED WITH SERVER ###");
          IsConnected = true;
         };

        Client.DisconnectedAsync += async e => {
          Console.WriteLine("### " + ClientID + " HAS DISCONNECTED FROM SERVER ###");
          IsConnected = false;
        };

        // Runs on MQTTnet's receive path. Handlers should be quick and should not assume they run
        // on the caller's thread.
        Client.ApplicationMessageReceivedAsync += async e =>{
          InvokeActions(e.ApplicationMessage?.Topic, 
            e.ApplicationMessage?.ConvertPayloadToString());
        };

        // Connect 
        MqttClientConnectResult connectResult = this.Client.ConnectAsync(options, CancellationToken.None).Result;
        // A refused connection comes back as a result code, so it is thrown here to reach the catch below.
        if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
          throw new Exception("Connecting with MQTT server failed: " + connectResult.ResultCode);

        // Gives the connected handler time to set IsConnected before the loop starts.
        Thread.Sleep(5000);
    

        //Run or End thread
      
        while (RunningState) {
          Thread.Sleep(100);
        }
      }
      catch (Exception e) {
        // Any failure, including a bad port or a refused connection, only reaches Debug output.
        // The caller sees only that IsConnected stays false, and may join again.
        Debug.WriteLine(e.Message);
        Debug.WriteLine("Connection Failed");
        RunningState = false;
      }
      IsRunning = false;
    }

    /// <summary>
    /// Parse payload from a message and update the RecieveInteraction or CreateInstance/DestroyInstanceObject 
    /// with the corresponding information 
    /// </summary>
    /// <param name="topic"></param>
    /// <param name="payload"></param>
    private void InvokeActions(string topic, string payload) {

      MessageParser message = new MessageParser(topic, payload);
      // If message is not interaction it must be object!
      if (message.Type == OBJECT) {
        if (message.Purpose == REGISTEROBJECT)
          NotifyNewObject(message.ClassName, payload);
        else if (message.Purpose == DELETEOBJECT)
          NotifyDelObject(message.ClassName, payload);
        else if (message.Purpose == UPDATEOBJECTATTRIBUTE) {
          Dictionary<string, string> keyValues = Str2Dict(payload);
          // Removes GUID so that handlers receive only attribute values. A payload without GUID
          // throws KeyNotFoundException.
          string guid = keyValues[GUID];
          keyValues.Remove(GUID);
          // A whole-class subscription, or one on an ancestor class, passes every attribute
          // through. Otherwise only the subscribed attributes are forwarded.
          if (SubscribedObject.Contains(message.ClassName) || SubscribedObject.Any(d => Codebook.ContainObject(d, message.ClassName)))
            RecieveObjectAttributes(message.ClassName, guid, keyValues);
          else if (SubscribedAttribute.ContainsKey(message.ClassName)) {
            Dictionary<string, string> attributeDict = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> keyValue in keyValues) {
              if (SubscribedAttribute[message.ClassName].Contains(keyValue.Key))
                attributeDict.Add(keyValue.Key, keyValue.Value);
            }
            RecieveObjectAttributes(message.ClassName, guid, attributeDict);
          }
        }
      }
      else {
        Dictionary<string, string> argumentDict = Str2Dict(payload);
        RecieveInteraction(message.ClassName, argumentDict);
      }
    } 

    #region Exceptions
    [Serializable()]
    private class ClassOrArgumentNotFound : System.Exception {
      public ClassOrArgumentNotFound(string className) : base(className + " cannot be found in the codebook!") { }
      public ClassOrArgumentNotFound(string className, string argumentName) : base(className + " has no argument: " + argumentName) { }
    }

    [Serializable()]
    private class NotDeclared : System.Exception {
      public NotDeclared(string className) : base(className + " is not declared!") { }
      public NotDeclared(string className, string attributeName) : base(className + "'s attribute: " + attributeName + " is not declared!") { }
    }
    [Serializable()]
    private class NotSubscribable : System.Exception {
      public NotSubscribable(string className) : base(className + " is not subscribable!") { }
      public NotSubscribable(string className, string attributeName) : base(className + "'s attribute: " + attributeName + " is not subscribable!") { }
    }
    [Serializable()]
    private class NotPublishable : System.Exception {
      public NotPublishable(string className) : base(className + " is not publishable!") { }
      public NotPublishable(string className, string attributeName) : base(className + "'s attribute: " + attributeName + " is not publishable!") { }
    }

    [Serializable()]
    private class AlreadyRunning : System.Exception {
      public AlreadyRunning() : base("Client is already running") { }
    }
    [Serializable()]
    private class NotConnected : System.Exception {
      public NotConnected() : base("Client is not yet connected!") { }
    }

    [Serializable()]
    private class ParameterInvalid : System.Exception {
      public ParameterInvalid(string interactionName) : base("Provided " + interactionName + "'s parameters are invalid!") { }
    }

    [Serializable()]
    private class AttributeInvalid : System.Exception {
      public AttributeInvalid() : base() { }
      public AttributeInvalid(string className) : base("Provided " + className + "'s attributes are invalid!") { }
      public AttributeInvalid(string className, System.Exception innerEx) : base("Provided " + className + "'s attributes are invalid!", innerEx) { }
    }
    [Serializable()]
    private class ClientIDIsNull : System.Exception {
      public ClientIDIsNull() : base("Client ID of the federate is not set!") { }
      public ClientIDIsNull(string message) : base(message) { }
      public ClientIDIsNull(string message, System.Exception innerEx) : base(message, innerEx) { }
    }


    #endregion
  }
}
