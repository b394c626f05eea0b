/*
 * Splits an MQTT topic on '/' to tell the receive path its root, its dotted class and its purpose;
 * for example "HLARootObject/A/B/RegisterObject" gives Type "HLARootObject", ClassName "A.B" and
 * Purpose "RegisterObject".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MqttNetWrapper {
  //Utility class just to parse messages
  class MessageParser {
    List<string> Topic;
    List<string> Payload;
    public string Purpose {
      get {
        return determinePurpose();
      }
    }
    public string Type {
      get {
        return this.Topic[0];
      }
    }
    public string ClassName {
      get {
        // Joins every segment but the first and last, so a topic with fewer than two segments
        // makes GetRange throw.
        return String.Join(".", Topic.GetRange(1, Topic.Count - 2));
      }
    }

    public MessageParser(string topic, string payload) {
      this.Topic = topic.Split('/').ToList<string>();
      this.Payload = payload.Split(',').ToList<string>();
    }
    
    private string determinePurpose() {
      string relevantPurpose = Topic[Topic.Count - 1];
      string secondLastInPath = Topic[Topic.Count - 2];
      //If it's a subscribe message the purpose is determined to be Subscribe
      if (relevantPurpose.Equals("#") || secondLastInPath.Equals("+")) {
        return SystemConst.SUBSCRIBE;
      }
      else
        return relevantPurpose;
    }
  }
}
