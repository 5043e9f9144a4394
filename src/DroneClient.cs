/*
 * Serves one TCP connection from a drone: a background thread reads JSON objects from the stream,
 * and each one updates this object's status properties and is passed to the parent server. The
 * constructor starts that thread at once, Send writes JSON or text back from any thread, and Stop
 * or the end of the loop closes the socket. streamLock keeps writes and the close from running at
 * the same time, and received carries partial data from one read to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

// 子機(ドローン)からTCP/IPで入ってきた接続毎のクライアント
public class DroneClient {
    /// <summary>
    /// A fourth failed or empty receive in a row ends the loop: retry goes 3, 2, 1, 0, then -1.
    /// </summary>
    private const int MAX_RETRY = 3;

    private DroneServer parent;
    private TcpClient client;
    private NetworkStream stream;
    private Thread recvThread;
    private readonly Mutex streamLock = new Mutex();
    private volatile bool isRunning;
    // Bytes read but not yet handled: a read can end inside a message or hold several.
    private readonly MemoryStream received = new MemoryStream();

    // スレッドからの転送データ
    private readonly CtrlData data = new CtrlData();

    public string Uuid { get; protected set; }
    public string Id { get; protected set; }
    public string Name { get; protected set; }
    public string State { get; protected set; }
    public string Alarm { get; protected set; }
    public int Battery { get; protected set; }
    // スレッドから転送されてくるデータ
    public int Roll { get { return data.Roll; } }
    public int Pitch { get { return data.Pitch; } }
    public int Gaz { get { return data.Gaz; } }
    public int Yaw { get { return data.Yaw; } }
    public long LastSendTicks { get; protected set; }

    // 親から呼ばれる
    public DroneClient(DroneServer parent, TcpClient client) {
        this.parent = parent;
        this.client = client;
        this.stream = client.GetStream();
        // A read that gets no data within 2000 ms throws, which the receive loop counts as one
        // failure.
        stream.ReadTimeout = 2000;
        stream.WriteTimeout = 2000;
        this.LastSendTicks = 0;
        this.isRunning = true;
        // 受信スレッドを起動
        this.recvThread = new Thread(new ThreadStart(ReceiveLoop));
        this.recvThread.Start();
    }

    public void Stop() {
        this.isRunning = false;
        // ドローン受信スレッド終了
        if (recvThread != null) {
            recvThread.Abort();
            recvThread = null;
        }
        InternalStop();
    }

    /// <summary>
    /// Returns the tick time of this write, or the previous value if the stream is already closed;
    /// write errors are not caught here.
    /// </summary>
    public long Send(string message) {
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        streamLock.WaitOne();
        try {
            if (stream != null) {
                stream.Write(bytes, 0, bytes.Length);
                // Taken when the write ends.
                LastSendTicks = DateTime.Now.Ticks;
            } else {
                Debug.Log("DroneClient#Send: unexpectedly stream is null");
            }
        } finally {
            streamLock.ReleaseMutex();
        }
        return LastSendTicks;
    }

    /// <summary>
    /// Does nothing once stopped, and logs rather than throws when serializing or writing fails, so
    /// callers only see LastSendTicks unchanged.
    /// </summary>
    public long Send(CtrlData data) {
        if (isRunning) {
            try {
                string message = JsonHelper.Serialize(data);
                Send(message);
            } catch (Exception e) {
                Debug.Log("DroneClient#Send: failed to send " + e);
            }
        }
        return LastSendTicks;
    }

    /// <summary>
    /// Called both by Stop and at the end of the receive loop; the null checks make a second call
    /// do nothing, and taking streamLock lets a write already in progress finish before the stream
    /// closes.
    /// </summary>
    private void InternalStop() {
        recvThread = null;
        streamLock.WaitOne();
        try {
            if (stream != null) {
                stream.Close();
                stream = null;
            }
            if (client != null) {
                client.Close();
                client = null;
            }
        } finally {
            streamLock.ReleaseMutex();
        }
        LastSendTicks = 0;
    }

    // スレッドで受信ループ
    private void ReceiveLoop() {
        Debug.Log("DroneClient#ReceiveLoop: start "
                  + ((IPEndPoint)client.Client.RemoteEndPoint).Address
                  + ":" + ((IPEndPoint)client.Client.RemoteEndPoint).Port);
        int retry = MAX_RETRY;
        while (isRunning) {
            try {
                // A null result means no whole message yet or the peer closed, and counts against
                // retry just like an exception.
                string message = Recv(stream);
                if (message != null) {
                    // 再試行回数リセット
                    retry = MAX_RETRY;
                    // A message that cannot be deserialized still returns true, so only a changed
                    // id ends the loop here.
                    if (!HandleMessage(message)) {
                        // ハンドルに失敗したら終了
                        break;
                    }
                } else if (--retry<0) {
                    Debug.Log("リトライ回数を超えた");
                    break;
                }
            } catch (ThreadAbortException) {
                // 終了
                break;
            } catch (Exception e) {
                if (--retry<0) {
                    Debug.Log("リトライ回数を超えた " + e);
                    break;
                }
            }
        }

        // After any break the server drops this client before the socket is closed.
        parent.Remove(this);

        InternalStop();

        Debug.Log("DroneClient#ReceiveLoop: finsihed");
    }

    private string Recv(NetworkStream stream) {
        var buff = new byte[1024];
        int read;
        // A whole message left from the last read is returned without reading again.
        if (MessageLength() == 0) do {
            // One call returns all bytes buffered at the moment, which can be part of a message or
            // several messages. A read of 0 means the peer closed. Until a whole message is in,
            // the call returns null.
            if ((read = stream.Read(buff, 0, buff.Length)) > 0) {
                received.Write(buff, 0, read);
            } else if (read == 0) {
                // 接続終了
                break;
            }
        } while (stream.DataAvailable);
        string result = null;
        int length = MessageLength();
        // Bytes after the message are moved to the start of received for the next call; for
        // example 25 bytes holding a 10-byte message leave 15.
        if (length > 0) {
            // GetBuffer can be longer than the data written, so only the message's bytes are decoded.
            result = Encoding.UTF8.GetString(received.GetBuffer(), 0, length);
            byte[] rest = received.ToArray();
            received.SetLength(0);
            received.Write(rest, length, rest.Length - length);
        }
        return result;
    }

    // The length of the first whole JSON object in received, or 0 while it is incomplete. Braces
    // inside strings are not counted.
    private int MessageLength() {
        byte[] bytes = received.GetBuffer();
        int depth = 0;
        bool inString = false, escaped = false;
        // Example: for {"a":"}"} the brace inside the string is skipped and the closing brace at
        // index 8 gives a length of 9. A '}' at depth 0 also ends the message at once, and bytes
        // before the first '{' count toward its length.
        for (int i = 0; i < received.Length; i++) {
            if (escaped) escaped = false;
            else if (inString) { escaped = bytes[i] == '\\'; inString = bytes[i] != '"'; }
            else if (bytes[i] == '"') inString = true;
            else if (bytes[i] == '{') depth++;
            else if (bytes[i] == '}' && --depth <= 0) return i + 1;
        }
        return 0;
    }

    private bool HandleMessage(string message) {
        try {
            Payload payload = JsonHelper.Deserialize<Payload>(message);
            if (payload != null) {
                // The first id received is kept; a later different id clears the stick data and
                // returns false, which ends the receive loop.
                if (Id != payload.Id) {
                    if (string.IsNullOrEmpty(Id))
                        Id = payload.Id;
                    else {
                        // idが変わった…
                        Debug.Log("idが変わった");
                        Id = null;
                        data.Clear();
                        return false;
                    }
                }
                this.Uuid = payload.Uuid;
                this.Name = payload.Name;
                this.State = payload.State;
                this.Alarm = payload.Alarm;
                this.Battery = payload.Battery;
                data.Set(payload);
                parent.OnReceive(this);
            }
        } catch (Exception e) {
            Debug.Log("json変換に失敗 " + e);
        }
        return true;
    }

    public override string ToString() {
        return base.ToString() + "(id=" + Id + ",Name=" + Name + ",State=" + State + ",Alarm=" + Alarm + ",Battery=" + Battery + ")";
    }
}
