using System;
using System.Collections.Generic;
using System.Linq;

namespace MqttNetWrapper {
  /// <summary>
  /// 
  /// Helperclass to build topics from className and attributeName and to a specific purpose with or without attributeName.
  /// 
  /// </summary>
  class TopicBuilder {
    List<string> ClassName;
    string AttributeName;

    /// <summary>
    /// 
    /// Constructor taking a dot separated class name
    /// 
    /// </summary>
    /// <param name="className"></param>
    public TopicBuilder(string className) {
      ClassName = className.Split('.').ToList<string>();
    }

    /// <summary>
    ///  
    /// Constructor taking a dot separated class name and an attribute name
    /// 
    /// </summary>
    /// <param name="className"></param>
    public TopicBuilder(string className, string attributeName) {
      ClassName = className.Split('.').ToList<string>();
      AttributeName = attributeName;
    }

    /// <summary>
    /// 
    /// Building specific topic to a purpose.
    ///
    /// </summary> 
    /// <param name="purpose"></param>
    /// <returns name="string"></returns>
    public string BuildObjectTopic(string purpose) {
      string topic = String.Join("/", ClassName);
      if (purpose == SystemConst.SUBSCRIBE)
        topic = SystemConst.OBJECT + "/" + topic + "/#";
      else
        topic = SystemConst.OBJECT + "/" + topic + "/" + purpose;
      return topic;
    }

    /// <summary>
    /// 
    /// Building specific topic to a purpose and a name.
    /// name must be an attribute.
    /// 
    /// </summary>
    /// <param name="purpose"></param>
    /// <returns name="string"></returns>
    public string BuildAttributeTopic(string purpose) {
      string topic = String.Join("/", ClassName);
      if (purpose == SystemConst.SUBSCRIBE)
        topic = SystemConst.OBJECT + "/" + topic + "/+";
      else
        topic = SystemConst.OBJECT + "/" + topic + "/" + purpose;
      return topic;
    }

    public string BuildInteractionTopic(string purpose) {
      string topic = String.Join("/", ClassName);
      if (purpose == SystemConst.SUBSCRIBE)
        topic = SystemConst.INTERACTION + "/" + topic + "/#";
      else
        topic = SystemConst.INTERACTION + "/" + topic + "/" + purpose;
      return topic;
    }
  }
}
