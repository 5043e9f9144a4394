/*
 * Snapshot of one drone's reported status, used as an event argument and a list item. The copy
 * constructors and Set overloads copy the same ten fields from a DroneClient or another DroneInfo;
 * on null they copy nothing, so earlier values remain. Active is never copied and is set by the
 * caller. Equals compares only six fields, so snapshots that differ only in Roll, Pitch, Gaz, Yaw
 * or Active count as equal.
 */
using System;

public class DroneInfo : EventArgs, IListItem {
    public bool Active { get; set; }

    public string Uuid { get; protected set; }
    public string Id { get; protected set; }
    public string Name { get; protected set; }
    public string State { get; protected set; }
    public string Alarm { get; protected set; }
    public int Battery { get; protected set; }

    public int Roll { get; protected set; }
    public int Pitch { get; protected set; }
    public int Gaz { get; protected set; }
    public int Yaw { get; protected set; }

    /// <summary>
    /// Always null, so list rows get no icon name from this type.
    /// </summary>
    public string IconName {
        get { return null; }
    }

    public DroneInfo () {
    }

    public DroneInfo (DroneInfo src) {
        if (src != null) {
            Uuid = src.Uuid;
            Id = src.Id;
            Name = src.Name;
            State = src.State;
            Alarm = src.Alarm;
            Battery = src.Battery;
            Roll = src.Roll;
            Pitch = src.Pitch;
            Gaz = src.Gaz;
            Yaw = src.Yaw;
        }
    }

    public DroneInfo (DroneClient client) {
        if (client != null) {
            Uuid = client.Uuid;
            Id = client.Id;
            Name = client.Name;
            State = client.State;
            Alarm = client.Alarm;
            Battery = client.Battery;
            Roll = client.Roll;
            Pitch = client.Pitch;
            Gaz = client.Gaz;
            Yaw = client.Yaw;
        }
    }

    /// <summary>
    /// Returns every copied field to its default, but Active is left unchanged.
    /// </summary>
    public void Clear () {
        Uuid = Id = Name = State = Alarm = null;
        Battery = 0;
        Yaw = Gaz = Pitch = Roll = 0;
    }

    public void Set (DroneClient client) {
        if (client != null) {
            Uuid = client.Uuid;
            Id = client.Id;
            Name = client.Name;
            State = client.State;
            Alarm = client.Alarm;
            Battery = client.Battery;
            Roll = client.Roll;
            Pitch = client.Pitch;
            Gaz = client.Gaz;
            Yaw = client.Yaw;
        }
    }

    public void Set (DroneInfo other) {
        if (other != null) {
            Uuid = other.Uuid;
            Id = other.Id;
            Name = other.Name;
            State = other.State;
            Alarm = other.Alarm;
            Battery = other.Battery;
            Roll = other.Roll;
            Pitch = other.Pitch;
            Gaz = other.Gaz;
            Yaw = other.Yaw;
        }
    }

    /// <summary>
    /// Two objects count as equal when all of these fields match. GetHashCode is not overridden.
    /// </summary>
    public override bool Equals (object obj) {
        var other = obj as DroneInfo;
        if (other != null) {
            // Strings are compared by value; e.g. two snapshots alike except for battery 80 and 79
            // are not equal.
            return Uuid == other.Uuid && Id == other.Id && Name == other.Name && State == other.State
                && Alarm == other.Alarm && Battery == other.Battery;
        } else {
         // For an object that is not a DroneInfo, this falls back to the base comparison.
         return base.Equals(obj);
        }
    }

    /// <summary>
    /// Begins with the base text, then the listed fields; Uuid and the attitude values are left
    /// out.
    /// </summary>
    public override string ToString () {
        return base.ToString() + "(id=" + Id + ",Name=" + Name + ",State=" + State + ",Alarm=" + Alarm + ",Battery=" + Battery + ")";
    }
}
