/*
 * Holds the stick values and command list sent to a drone, serialized to JSON with the keys roll,
 * pitch, gaz, yaw and cmd. Most methods return the same instance so calls can be chained, and Cmds
 * can hold both strings and integers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

// ドローンへ渡すデータ
[DataContract]
public class CtrlData {
    [DataMember(Name="roll")]
    public int Roll { get; set; }
    [DataMember(Name="pitch")]
    public int Pitch { get; set; }
    [DataMember(Name="gaz")]
    public int Gaz { get; set; }
    [DataMember(Name="yaw")]
    public int Yaw { get; set; }
    [DataMember(Name="cmd")]
    public List<Object> Cmds = new List<Object>();

    public CtrlData Clear() {
        Roll = Pitch = Gaz = Yaw = 0;
        Cmds.Clear();
        return this;
    }

    public CtrlData ClearCmds() {
        Cmds.Clear();
        return this;
    }

    public CtrlData Add(string cmd) {
        // 空文字は無視
        if (cmd.Length > 0)
            Cmds.Add(cmd);
        return this;
    }

    public CtrlData Add(int value) {
        Cmds.Add(value);
        return this;
    }

    public CtrlData Set(string cmd) {
        Cmds.Clear();
        // 空文字は無視
        if (cmd.Length > 0)
            Cmds.Add(cmd);
        return this;
    }

    /// <summary>
    /// Starts from Clear, so a null argument leaves every value at zero and no commands remain.
    /// </summary>
    public void Set(CtrlData other) {
        Clear();
        if (other != null) {
            Roll = other.Roll;
            Pitch = other.Pitch;
            Gaz = other.Gaz;
            Yaw = other.Yaw;
            Cmds.AddRange(other.Cmds);
        }
    }

    /// <summary>
    /// Copies only the four stick values; Cmds is kept, and a null payload changes nothing.
    /// </summary>
    public void Set(Payload payload) {
        if (payload != null) {
            Roll = payload.Roll;
            Pitch = payload.Pitch;
            Gaz = payload.Gaz;
            Yaw = payload.Yaw;
        }
    }
}
