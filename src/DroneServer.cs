/*
 * TCP server that accepts drone connections on a background thread and wraps each one in a
 * DroneClient. One drone at a time is active: Update sends control data to it and keepAlive to the
 * rest. The active drone is set by Select, by the first drone reporting through OnReceive, or by
 * promotion in Remove. The shown methods touch droneClients and activeDrone under clientLock, and
 * the Receive event is raised while that lock is held. Start must run before clients can connect;
 * Stop ends the thread and stops every client.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

public class DroneServer {
	private readonly int port;
	private Thread serverThread;
	/// <summary>
	/// Volatile because the listener thread reads it while Start and Stop write it from another
	/// thread.
	/// </summary>
	private volatile bool isRunning = false;
	private readonly Mutex clientLock = new Mutex();
	private readonly List<DroneClient> droneClients = new List<DroneClient>();

	/// <summary>
	/// Holds a copy of the active client's fields, not the client itself; it is matched to clients
	/// by Id.
	/// </summary>
	private readonly DroneInfo activeDrone = new DroneInfo();
	/// <summary>
	/// Default control data sent to every client that is not active.
	/// </summary>
	private readonly CtrlData keepAlive = new CtrlData();

    // Raise a notification message when drone receive.
    public event RemoteDroneController.ReceiveEventHandler Receive;

    public DroneServer (int port) {
		this.port = port;
	}

	/// <summary>
	/// A second Start while a thread exists does nothing.
	/// </summary>
	public void Start () {
		if (serverThread == null) {
			Debug.Log("DroneServer#Start:");
			isRunning = true;
			serverThread = new Thread(Listen);
			serverThread.Start();
		}
	}

	/// <summary>
	/// isRunning is cleared first, so the accept loop will not add a client accepted after this
	/// point.
	/// </summary>
	public void Stop () {
		isRunning = false;
		if (serverThread != null) {
			serverThread.Abort();
			serverThread = null;
		}
		clientLock.WaitOne();
		try {
			if (droneClients.Count > 0) {
				foreach (var client in droneClients) {
					client.Stop();
				}
				droneClients.Clear();
			}
		} finally {
			clientLock.ReleaseMutex();
		}
		Debug.Log("DroneServer#Stop: finished");
	}

	public void Select (string id) {
		DroneClient selectedClient = null;
		clientLock.WaitOne();
		try {
			foreach (var client in droneClients) {
				if (client.Id == id) {
					selectedClient = client;
					break;
				}
			}
			if (selectedClient != null) {
				Debug.Log("DroneServer#Select:set active " + selectedClient);
				activeDrone.Set(selectedClient);
			}
		} finally {
			clientLock.ReleaseMutex();
		}
	}

	/// <summary>
	/// Returns the value from the active client's Send, or the current ticks when no client is
	/// active or Send returned 0.
	/// </summary>
	public long Update (CtrlData data) {
		long now = 0;
		clientLock.WaitOne();
		try {
			foreach (var client in droneClients) {
				if (client.Id == activeDrone.Id) {
					now = client.Send(data);
				} else {
					client.Send(keepAlive);
				}
			}
		} finally {
			clientLock.ReleaseMutex();
		}
		if (now == 0) {
			now = DateTime.Now.Ticks;
		}
		return now;
	}

	public List<DroneInfo> GetAvailables () {
		List<DroneInfo> result = new List<DroneInfo>();
		clientLock.WaitOne();
		try {
			foreach (var client in droneClients) {
				var info = new DroneInfo(client);
				// Active is set on each copy by comparing its Id with the active one.
				info.Active = info.Id == activeDrone.Id;
				result.Add(info);
			}
		} finally {
			clientLock.ReleaseMutex();
		}
		return result;
	}

    public void Remove (DroneClient client) {
		Debug.Log("DroneServer#Remove:n=" + droneClients.Count);
		clientLock.WaitOne();
		try {
			droneClients.Remove(client);
			// Listeners get DISCONNECTED with the old snapshot before it is cleared.
			if (client.Id == activeDrone.Id) {
				Debug.Log("DroneServer#Remove:clear active drone");
				OnStateChanged(ConnectionState.DISCONNECTED, activeDrone);
				activeDrone.Clear();
			}
			// The first remaining client is promoted to active only when the active one is gone.
			if (droneClients.Count > 0 && !droneClients.Exists(c => c.Id == activeDrone.Id)) {
				Debug.Log("DroneServer#Remove:set active drone");
				activeDrone.Set(droneClients[0]);
				activeDrone.Active = true;
				OnStateChanged(ConnectionState.CONNECTED, activeDrone);
			}
		} finally {
			clientLock.ReleaseMutex();
		}
    }

    public void OnReceive (DroneClient client) {
		clientLock.WaitOne();
		try {
			// An empty active slot is taken by whichever drone reports first; each later report
			// from the active drone refreshes its snapshot and raises CONNECTED again.
			if (string.IsNullOrEmpty(activeDrone.Id) || activeDrone.Id == client.Id) {
				activeDrone.Set(client);
                activeDrone.Active = true;
				OnStateChanged(ConnectionState.CONNECTED, activeDrone);
			}
		} finally {
			clientLock.ReleaseMutex();
		}
    }

    private void OnStateChanged (ConnectionState state, DroneInfo info) {
		// Handlers run on the calling thread while clientLock is held.
		if (Receive == null) {
        } else {
            Receive(this, state, info);
        }
    }

	private void Listen () {
		Debug.Log("DroneServer#Listen: start");
		IPAddress localAddr = null;
		// Binds to the first IPv4 address found for this host.
		IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
		foreach (IPAddress addr in ipEntry.AddressList) {
			if (addr.AddressFamily == AddressFamily.InterNetwork) {
				localAddr = addr;
				break;
			}
		}
    	TcpListener listener = new TcpListener(localAddr, port);
		listener.Start();
		Debug.Log("DroneServer#Listen: " + (listener.LocalEndpoint as IPEndPoint).Address + ":"+ (listener.LocalEndpoint as IPEndPoint).Port);
		try {
			while (isRunning) {
				// Blocks until a connection arrives; the isRunning check drops a connection
				// accepted after Stop.
				var client = listener.AcceptTcpClient();
				if (isRunning && client != null) {
					clientLock.WaitOne();
					try {
						droneClients.Add(new DroneClient(this, client));
					} finally {
						clientLock.ReleaseMutex();		// release lock
					}
				}
			}
		} finally {
			// Stop aborts this thread while it waits in AcceptTcpClient, so the port is released here.
			listener.Stop();
		}
		Debug.Log("DroneServer#Listen: finished");
	}
}
