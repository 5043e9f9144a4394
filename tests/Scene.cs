/*
 * Fixture that each test class derives from: the constructor builds the program, points the remote
 * controller at a fresh port and runs five frames, and Dispose quits the player. Frames advances
 * the player loop with 20 ms sleeps so socket and HTTP threads can progress, and Until polls a
 * condition between frames. Get sends requests to the local HTTP server on port 23456 and returns
 * the status code. FakeDrone plays the drone's side of a TCP connection, buffering what it
 * receives on a reader thread. Test parallelization is disabled for the assembly, so tests using
 * the shared static state run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene for one test, run by the engine stand-in's player loop and quit at the end.
public class Scene : IDisposable {
    /// <summary>
    /// The static counter gives each fixture its own port (56800, 56801, and so on), so a socket
    /// left open by an earlier test cannot collide with the next one.
    /// </summary>
    private static int nextPort = 56800;
    protected readonly int dronePort = nextPort++;
    protected readonly Transform drone;

    public Scene() {
        Program.Build();
        drone = GameObject.Find("Drone").transform;
        // Assigned before any frame runs, so the controller can use this fixture's port from the
        // first frame.
        Remote.listenPort = dronePort;
        Frames(5);
    }

    public void Dispose() {
        Player.Quit();
    }

    protected static T Find<T>(string name) {
        return GameObject.Find(name).GetComponent<T>();
    }

    protected static RemoteDroneController Remote => Find<RemoteDroneController>("RemoteDrone");
    protected Vector3 Velocity => drone.GetComponent<Rigidbody>().velocity;
    /// <summary>
    /// Name of the clip that is playing, or null when the drone is silent.
    /// </summary>
    protected string Sound => drone.GetComponent<AudioSource>() is var audio && audio.isPlaying ? audio.clip.name : null;

    protected float Heading {
        get {
            // Rotates the +z axis; Atan2(x, z) gives degrees clockwise from +z seen from above, so
            // facing +x yields Atan2(1, 0) = 90.
            var forward = drone.rotation * new Vector3(0, 0, 1);
            return (float)(Math.Atan2(forward.x, forward.z) * 180 / Math.PI);
        }
    }
    protected static bool Spinning => GameObject.FindGameObjectsWithTag("Roter").Any(r => r.GetComponent<RoterController>().enabled);
    protected static string Lamp(string button) => Find<Image>(button).sprite?.name;

    internal static void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Player.Frame();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// The condition is checked before each frame and once more after the loop, and that last
    /// result is returned; the default 250 frames means at least 5 s of sleeping.
    /// </summary>
    internal static bool Until(Func<bool> done, int frames = 250) {
        for (int i = 0; i < frames && !done(); i++) {
            Frames(1);
        }
        return done();
    }

    protected static int Get(string path, string method = "GET") {
        var request = (HttpWebRequest)WebRequest.Create("http://localhost:23456" + path);
        request.Method = method;
        if (method != "GET") {
            // Requests other than GET declare an empty body explicitly.
            request.ContentLength = 0;
        }
        try {
            using (var response = (HttpWebResponse)request.GetResponse()) {
                return (int)response.StatusCode;
            }
        } catch (WebException e) when (e.Response != null) {
            return (int)((HttpWebResponse)e.Response).StatusCode;
        }
    }

    protected void TakeOff() {
        Assert.Equal(200, Get("/takeoff"));
        // Waits until the drone is above a height of 2.85, then runs 50 more frames before
        // returning.
        Assert.True(Until(() => drone.position.y > 2.85f));
        Frames(50);
    }
}

// A drone played by the test: it connects to the drone server, sends payloads and keeps what it
// receives.
public class FakeDrone : IDisposable {
    private readonly TcpClient client = new TcpClient();
    private readonly StringBuilder received = new StringBuilder();
    /// <summary>
    /// Volatile because the reader thread sets it while the test thread polls it.
    /// </summary>
    public volatile bool Closed;

    public FakeDrone(int port, string id, string name) {
        // Connects through the host's first IPv4 address; the reader thread starts before the
        // first payload, so no reply is missed.
        client.Connect(Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork), port);
        new Thread(Read) { IsBackground = true }.Start();
        Send(id, name);
    }

    public void Send(string id, string name) {
        Write(Payload(id, name));
    }

    public static string Payload(string id, string name) => "{\"id\":\"" + id + "\",\"name\":\"" + name + "\",\"battery\":50}";

    public void Write(string text) {
        var bytes = Encoding.UTF8.GetBytes(text);
        client.GetStream().Write(bytes, 0, bytes.Length);
    }

    // What arrived since the last call.
    public string Take() {
        // Shares its lock with Read, so a chunk is never appended halfway through a drain.
        lock (received) {
            var text = received.ToString();
            received.Clear();
            return text;
        }
    }

    // Runs frames until the fragment arrives; returns all that arrived meanwhile.
    public string ReadUntil(string fragment) {
        var text = "";
        // Each check of the condition appends newly taken text. The text is returned even if the
        // fragment never arrives, so the caller's Contains assertion is what fails.
        Scene.Until(() => (text += Take()).Contains(fragment));
        return text;
    }

    private void Read() {
        var buffer = new byte[4096];
        try {
            var stream = client.GetStream();
            // Read returns 0 when the peer closes, which ends the loop.
            for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;) {
                lock (received) {
                    received.Append(Encoding.UTF8.GetString(buffer, 0, n));
                }
            }
        } catch (IOException) {
        } catch (ObjectDisposedException) {
        }
        // Reached on end of stream, or when Dispose's Close makes Read throw.
        Closed = true;
    }

    public void Dispose() {
        client.Close();
    }
}
