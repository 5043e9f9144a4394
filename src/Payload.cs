/*
 * Data contract for a drone's identity, state, alarm, battery and four axis values, with lowercase
 * JSON member names. Set copies every member from another instance and does nothing for null.
 * ToString reports only id, name, state, alarm and battery.
 */
using System;
using System.Runtime.Serialization;
using Debug = UnityEngine.Debug;

[DataContract]
public class Payload {
    [DataMember(Name = "uuid")]
    public string Uuid { get; set; }
    [DataMember(Name = "id")]
    public string Id { get; set; }
    [DataMember(Name = "name")]
    public string Name { get; set; }
    [DataMember(Name = "state")]
    public string State { get; set; }
    [DataMember(Name = "alarm")]
    public string Alarm { get; set; }
    [DataMember(Name = "battery")]
    public Int32 Battery { get; set; }
    [DataMember(Name = "roll")]
    public Int32 Roll { get; set; }
    [DataMember(Name = "pitch")]
    public Int32 Pitch { get; set; }
    [DataMember(Name = "gaz")]
    public Int32 Gaz { get; set; }
    [DataMember(Name = "yaw")]
    public Int32 Yaw { get; set; }

    /// <summary>
    /// A null argument leaves every value unchanged, and the copy is member by member, so this
    /// instance keeps its identity.
    /// </summary>
    public void Set(Payload other) {
        if (other != null) {
            this.Uuid = other.Uuid;
            this.Id = other.Id;
            this.Name = other.Name;
            this.State = other.State;
            this.Alarm = other.Alarm;
            this.Battery = other.Battery;
            this.Roll = other.Roll;
            this.Pitch = other.Pitch;
            this.Gaz = other.Gaz;
            this.Yaw = other.Yaw;
        }
    }

    public override string ToString() {
        return base.ToString()
               + "(id=" + Id + ",Name=" + Name + ",State=" + State
               + ",Alarm=" + Alarm + ",Battery=" + Battery + ")";
    }
} // class Payload
