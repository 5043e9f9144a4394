/*
 * Broadcasts a fixed 39-byte UDP beacon from a background thread every intervalsMillis
 * milliseconds to the broadcast address on port, until Stop clears isRunning and aborts the
 * thread. The message holds the header text, a version byte, a GUID made fresh each time Broadcast
 * starts, and the UTF-8 beaconName cut or zero-padded to 16 bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public class UdpBeacon : MonoBehaviour {

    private const string BEACON_HEADER = "ALBENO";
    private const byte BEACON_VERSION = 1;

    public int port = 56788;
    public int intervalsMillis = 1000;
    public string beaconName = "ScratchDrone2";

    private Thread serverThread;
    private volatile bool isRunning;

    void Start() {
        Initialize(port);
    }

    private void OnDestroy() {
        Stop();
    }
	
    private void Initialize(int port) {
        isRunning = true;
        serverThread = new Thread(Broadcast);
        serverThread.Start();
    }

    private void Stop() {
        isRunning = false;
        if (serverThread != null) {
            serverThread.Abort();
            serverThread = null;
        }
        Debug.Log("Stop:finished");
    }

    private void Broadcast() {
        Debug.Log("Broadcast:");
        // Binds the local socket to the same port that the beacon is sent to.
        var udpClient = new UdpClient(port);
        try {
            udpClient.EnableBroadcast = true;
            udpClient.Connect(new IPEndPoint(IPAddress.Broadcast, port));
            // 6 header bytes + 1 version byte + 16 GUID bytes + 16 name bytes = 39 bytes.
            var message = new byte[BEACON_HEADER.Length + 1 + 16 + 16];
            Encoding.ASCII.GetBytes(BEACON_HEADER).CopyTo(message, 0);
            message[BEACON_HEADER.Length] = BEACON_VERSION;
            Guid.NewGuid().ToByteArray().CopyTo(message, BEACON_HEADER.Length + 1);
            var nameBytes = Encoding.UTF8.GetBytes(beaconName);
            // Names longer than 16 bytes are cut at byte 16. Shorter names leave the remaining
            // bytes at zero.
            var nameLength = nameBytes.Length > 16 ? 16 : nameBytes.Length;
            Array.Copy(nameBytes, 0, message, BEACON_HEADER.Length + 1 + 16, nameLength);
            while (isRunning) {
                try {
                    udpClient.Send(message, message.Length);
                    Thread.Sleep(intervalsMillis);
                } catch (ThreadAbortException) {
                    break;
                } catch (Exception e) {
                    Debug.LogException(e);
                    break;
                }
            }
        } catch (ThreadAbortException) {
            // Stop aborts this thread; the abort is cancelled so that the socket below is closed.
            Thread.ResetAbort();
        } catch (Exception e) {
            Debug.LogException(e);
        }
        udpClient.Close();
        Debug.Log("Broadcast:finished");
    }
} // class UdpBeacon
