/*
 * Exercises the program's remote-drone side end to end. Each test opens FakeDrone TCP clients
 * against the scene's drone port and waits until the controller lists them. It then issues HTTP
 * commands through Get and checks what each drone receives. Every check polls with Until, which
 * runs frames, because the controller only reacts as the player loop advances. Other tests feed
 * connection events straight to the event controller, listen for the UDP beacon, or quit the
 * player and check that the servers, connections and beacon port are released.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Real drones over TCP, the drone list, the beacon and the shutdown.
public class RemoteDroneTests : Scene {
    /// <summary>
    /// The frame a drone gets when it has no pending command; an unselected drone keeps receiving
    /// it, so seeing it without "takeoff" shows that the command went only to the selected drone.
    /// </summary>
    private const string KeepAlive = "{\"cmd\":[],\"gaz\":0,\"pitch\":0,\"roll\":0,\"yaw\":0}";

    /// <summary>
    /// Title of the list row object named "row" plus the index, or null when no such row exists;
    /// that null is how the list length is checked.
    /// </summary>
    private static string Row(int index) => GameObject.Find("row" + index)?.GetComponent<ListItemView>().title.text;
    /// <summary>
    /// Id of the single drone flagged Active, or null if none is; SingleOrDefault throws when two
    /// are flagged, so each use also checks that the selection is exclusive.
    /// </summary>
    private static string Active => Remote.GetAvailable().SingleOrDefault(d => d.Active)?.Id;

    /// <summary>
    /// Returns only once the controller lists the id, so later steps can rely on the drone being
    /// registered; the FakeDrone constructor has already sent the first payload.
    /// </summary>
    private FakeDrone Connect(string id, string name) {
        var drone = new FakeDrone(dronePort, id, name);
        Assert.True(Until(() => Remote.GetAvailable().Any(d => d.Id == id)));
        return drone;
    }

    /// <summary>
    /// ReuseAddress lets this socket bind the beacon port alongside other sockets, and the 1500 ms
    /// timeout makes Receive throw a SocketException instead of blocking when nothing arrives.
    /// </summary>
    private static UdpClient Beacon() {
        var listener = new UdpClient();
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, 56788));
        listener.Client.ReceiveTimeout = 1500;
        return listener;
    }

    /// <summary>
    /// Battery is always 50, so two instances differ only by id and name.
    /// </summary>
    private class Info : DroneInfo {
        public Info(string id, string name) {
            Id = id;
            Name = name;
            Battery = 50;
        }
    }

    [Fact]
    public void ConnectedDroneIsListedAndGetsCommandsWhileOthersGetKeepAlive() {
        using (var alpha = Connect("A", "Alpha"))
        using (var bravo = Connect("B", "Bravo")) {
            Assert.True(Until(() => Row(0) == "Alpha" && Lamp("DroneState") == "on"));
            // Draining both buffers here means the later reads contain only traffic sent after the
            // takeoff request.
            alpha.Take();
            bravo.Take();
            Assert.Equal(200, Get("/takeoff"));
            Assert.Contains("{\"cmd\":[\"takeoff\"],", alpha.ReadUntil("takeoff"));
            var idle = bravo.ReadUntil(KeepAlive);
            Assert.Contains(KeepAlive, idle);
            Assert.DoesNotContain("takeoff", idle);
        }
    }

    [Fact]
    public void PayloadsSplitOrJoinedInReadsAreEachHandled() {
        using (var alpha = Connect("A", "Alpha")) {
            // Payload concatenates rather than formats, so "{2}" stays literal in the name. The
            // first write sends the first 20 characters, and the second sends the rest plus a
            // whole second payload, so the reader must both rejoin a split payload and separate
            // two joined ones; the name reaching "Alpha 3" shows that both were parsed.
            var payload = FakeDrone.Payload("A", "Alpha {2}");
            alpha.Write(payload.Substring(0, 20));
            Frames(10);
            alpha.Write(payload.Substring(20) + FakeDrone.Payload("A", "Alpha 3"));
            Assert.True(Until(() => Remote.GetAvailable().Single().Name == "Alpha 3"));
        }
    }

    [Fact]
    public void ListShowsThePromotedDroneWhenTheActiveOneLeaves() {
        using (var alpha = Connect("A", "Alpha"))
        using (var bravo = Connect("B", "Bravo")) {
            Assert.True(Until(() => Row(0) == "Alpha"));
            alpha.Dispose();
            Assert.True(Until(() => Row(0) == "Bravo"));
        }
    }

    [Fact]
    public void GrabShootAndPictureReachTheRemoteDrone() {
        using (var alpha = Connect("A", "Alpha")) {
            // Pairs each HTTP path with the command array the drone must receive; the three grab
            // paths map to open, close and toggle.
            var commands = new[] { ("/grab/開く", "[\"open\"]"), ("/grab/閉じる", "[\"close\"]"), ("/grab/開く←→閉じる", "[\"toggle\"]"), ("/shoot", "[\"shoot\"]"), ("/picture", "[\"picture\"]") };
            foreach (var (path, command) in commands) {
                Assert.Equal(200, Get(path));
                Assert.Contains(command, alpha.ReadUntil(command));
            }
        }
    }

    [Fact]
    public void OutOfRangeCapOrLightIsNotSent() {
        using (var alpha = Connect("A", "Alpha")) {
            // Cap 200 and light 150 are the requests expected to be dropped. No Take runs before
            // ReadUntil, so its text holds everything received since connecting, and the absence
            // of "cap" covers the earlier request too.
            Get("/cap/右旋回/200");
            Frames(5);
            Get("/light/150");
            Frames(5);
            Get("/light/50");
            var text = alpha.ReadUntil("light");
            Assert.DoesNotContain("cap", text);
            Assert.Contains("[\"light\",50,50]", text);
        }
    }

    [Fact]
    public void ChangedIdDropsTheConnection() {
        using (var alpha = Connect("A", "Alpha")) {
            // Same socket, new id: the controller is expected to close the connection and drop the
            // drone rather than rename it.
            alpha.Send("B", "Bravo");
            Assert.True(Until(() => alpha.Closed));
            Assert.Empty(Remote.GetAvailable());
        }
    }

    [Fact]
    public void SelectedDroneGetsCommandsAndKeepsTheSelectionWhenAnIdleOneLeaves() {
        using (var alpha = Connect("A", "Alpha"))
        using (var bravo = Connect("B", "Bravo"))
        using (var charlie = Connect("C", "Charlie")) {
            Assert.Equal("A", Active);
            Remote.Select("C");
            Assert.Equal("C", Active);
            alpha.Dispose();
            // Waiting for the count to fall to 2 makes sure the departure was handled before the
            // takeoff is sent.
            Assert.True(Until(() => Remote.GetAvailable().Count == 2));
            bravo.Take();
            Get("/takeoff");
            Assert.Contains("takeoff", charlie.ReadUntil("takeoff"));
            // This Take returns all that bravo received since its earlier Take, which spans the
            // whole takeoff exchange.
            Assert.DoesNotContain("takeoff", bravo.Take());
            Assert.Equal("C", Active);
        }
    }

    [Fact]
    public void TappingARowSelectsThatDroneAndClosesTheSelection() {
        using (var alpha = Connect("A", "Alpha"))
        using (var bravo = Connect("B", "Bravo")) {
            Assert.True(Until(() => Row(0) == "Alpha"));
            Remote.Select("B");
            // Opening the drone list disables the settings button; tapping row 0 (Alpha) must
            // switch the selection from B to A and close the list, which re-enables the button.
            Program.Command("click DroneState");
            Assert.False(Find<Button>("SettingsState").enabled);
            Program.Command("click row0");
            Assert.Equal("A", Active);
            Assert.True(Find<Button>("SettingsState").enabled);
        }
    }

    [Fact]
    public void DronesThatShareOnlyABatteryLevelAreBothListed() {
        var events = Find<DroneEventController>("DroneEventController");
        events.OnStateChanged(ConnectionState.CONNECTED, new Info("A", "Alpha"));
        events.OnStateChanged(ConnectionState.CONNECTED, new Info("B", "Bravo"));
        // A repeated event for B must not add a third row, which Row(2) being null confirms.
        events.OnStateChanged(ConnectionState.CONNECTED, new Info("B", "Bravo"));
        Assert.Equal("Alpha", Row(0));
        Assert.Equal("Bravo", Row(1));
        Assert.Null(Row(2));
    }

    [Fact]
    public void BeaconCarriesHeaderVersionGuidAndNameInOrder() {
        using (var listener = Beacon()) {
            IPEndPoint from = null;
            var message = listener.Receive(ref from);
            // 6 ASCII header bytes, 1 version byte, a 16-byte Guid, then a 16-byte NUL-padded name
            // starting at offset 23, which is 6 + 1 + 16.
            Assert.Equal(6 + 1 + 16 + 16, message.Length);
            Assert.Equal("ALBENO", Encoding.ASCII.GetString(message, 0, 6));
            Assert.Equal(1, message[6]);
            Assert.NotEqual(Guid.Empty, new Guid(message.Skip(7).Take(16).ToArray()));
            Assert.Equal("ScratchDrone2", Encoding.UTF8.GetString(message, 23, 16).TrimEnd('\0'));
        }
    }

    [Fact]
    public void QuittingStopsTheServersAndTheBeaconAndDropsTheDrones() {
        using (var alpha = Connect("A", "Alpha")) {
            Player.Quit();
            Assert.True(Until(() => alpha.Closed));
            // Get catches only a WebException that carries a response, so this one comes from a
            // refused connection, showing the HTTP server has stopped.
            Assert.Throws<WebException>(() => Get("/poll"));
        }
        // The beacon's socket is closed: no UDP socket holds its port, 56788 (DDD4).
        Assert.True(Until(() => !File.ReadAllText("/proc/net/udp").Contains(":DDD4 "), 10));
        // Binding still succeeds, but Receive hitting its timeout shows that nothing broadcasts
        // any more.
        using (var listener = Beacon()) {
            IPEndPoint from = null;
            Assert.Throws<SocketException>(() => listener.Receive(ref from));
        }
    }
}
