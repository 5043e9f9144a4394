// The start: does the engine's part, as the Unity player would. It builds the scene that a scene
// file would hold, runs the frames, takes typed lines for the mouse and prints a status line for
// the screen.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xyz.AnzFactory.UI;

/// <summary>
/// Runs the drone scene as a console program. Build creates the objects and sets the fields the
/// scripts read, then Main calls Player.Frame about every 20 ms until input ends. A second thread
/// only reads console lines into a queue. The main loop drains that queue before each frame and
/// passes each line to Command, so clicks and slider moves reach the scripts on the main thread,
/// between frames. A null in the queue ends the run through Player.Quit, and every fiftieth frame
/// the line from Status is printed if it changed.
/// </summary>
public static class Program {
    public static void Main() {
        Build();
        var input = new ConcurrentQueue<string>();
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                input.Enqueue(line);
            }
            // Queued after end of input or after a line that trims to quit. A typed line is never
            // null, so null can only mean the end.
            input.Enqueue(null);
        }) { IsBackground = true }.Start();
        string status = null;
        for (int frame = 0; ; frame++) {
            // Every line that arrived since the last frame is handled before Player.Frame, so that
            // frame's scripts already see its effects.
            while (input.TryDequeue(out var line)) {
                if (line == null) {
                    Player.Quit();
                    return;
                }
                Command(line);
            }
            Player.Frame();
            // At 20 ms a frame, 50 frames is about one second. status starts null, so frame 0
            // always prints. The is var pattern only names the result so it can be compared and
            // stored in one condition.
            if (frame % 50 == 0 && Status() is var now && now != status) {
                Console.WriteLine(status = now);
            }
            // This paces real time only. Time.deltaTime is fixed at 0.02 s, so the simulated
            // motion is the same however long a frame really takes.
            Thread.Sleep(20);
        }
    }

    // The scene, with the fields that the scripts expect set before the first frame.
    public static void Build() {
        var on = new Sprite { name = "on" };
        var off = new Sprite { name = "off" };
        // The order is relied on below: buttons[0], [1] and [2] are ScratchState, DroneState and
        // SettingsState. Status reads each one's Image sprite name as its lamp.
        var buttons = new[] { "ScratchState", "DroneState", "SettingsState" }.Select(name => {
            var button = new GameObject(name);
            button.AddComponent<Image>();
            var image = button.AddComponent<ToggleButtonImage>();
            image.OnImage = on;
            image.OffImage = off;
            return button.AddComponent<Button>();
        }).ToArray();

        var item = new GameObject("ListItem");
        var view = item.AddComponent<ListItemView>();
        view.icon = Child(item, "Icon").AddComponent<Image>();
        view.title = Child(item, "Title").AddComponent<Text>();

        var events = new GameObject("DroneEventController").AddComponent<DroneEventController>();
        events.ScratchState = buttons[0];
        events.DroneState = buttons[1];
        events.SettingsState = buttons[2];
        events.listView = new GameObject("ListView").AddComponent<ANZListView>();
        events.itemTemplate = item;

        var http = new GameObject("HttpServer");
        http.AddComponent<HttpServer>().droneEventController = events.gameObject;
        http.AddComponent<UdpBeacon>();

        // The scripts take the ground as y = 2.
        var drone = new GameObject("Drone") { tag = "Drone" };
        drone.transform.position = new Vector3(0, 2.75f, 0);
        // With drag 10 and 20 ms steps, each frame makes v = (v + 0.02 × force) × 0.8. That
        // settles where v = 0.08 × force, so a force of 50 settles at 4.
        drone.AddComponent<Rigidbody>().drag = 10;
        drone.AddComponent<AudioSource>();
        drone.AddComponent<Animator>();
        drone.AddComponent<DroneController>().audioCaps = new[] { "TakeOff", "Hover", "HoverStop", "Up", "Down", "Move", "FlipFB", "FlipLR", "Landing" }
            .Select(name => new AudioClip { name = name }).ToList();
        var body = Child(drone, "DroneBody");
        body.tag = "DroneBody";
        for (int i = 0; i < 4; i++) {
            var rotor = Child(body, "Rotor" + i);
            rotor.tag = "Roter";
            rotor.AddComponent<RoterController>().offset = 90 * i;
        }
        Child(drone, "Trail").tag = "Trail";

        var remote = new GameObject("RemoteDrone") { tag = "Drone" };
        remote.AddComponent<RemoteDroneController>().remoteDroneEventController = http;

        var camera = new GameObject("Main Camera");
        camera.transform.position = new Vector3(0, 10, -20);
        camera.transform.LookAt(drone.transform.position);
        camera.AddComponent<CameraController>().target = drone.transform;

        var sliders = new[] {
            ("Roll", SettingType.SETTING_SPEED_FACTOR_ROLL), ("Pitch", SettingType.SETTING_SPEED_FACTOR_PITCH),
            ("Gaz", SettingType.SETTING_SPEED_FACTOR_GAZ), ("Yaw", SettingType.SETTING_SPEED_FACTOR_YAW) };
        foreach (var (name, setting) in sliders) {
            var slider = new GameObject(name);
            slider.AddComponent<Slider>();
            var changed = slider.AddComponent<ValueChangedEvent>();
            changed.droneEventController = events.gameObject;
            changed.SettingType = setting;
        }

        // The buttons' persistent listeners: each switches its edit mode on and off.
        var mode = EditMode.EDIT_NON;
        // Both listeners share mode. A click toggles between that button's mode and EDIT_NON, and
        // clicking the other button while one mode is on switches straight to the other.
        // DroneState clicked twice gives SELECT_DRONE, then EDIT_NON. ScratchState gets no
        // listener here.
        buttons[1].onClick.AddListener(() => events.OnEditModeChanged(mode = mode == EditMode.SELECT_DRONE ? EditMode.EDIT_NON : EditMode.SELECT_DRONE));
        buttons[2].onClick.AddListener(() => events.OnEditModeChanged(mode = mode == EditMode.EDIT_SETTINGS ? EditMode.EDIT_NON : EditMode.EDIT_SETTINGS));
    }

    /// <summary>
    /// The parent setter keeps the world position, so localPosition is set afterwards to move the
    /// child onto its parent's origin.
    /// </summary>
    private static GameObject Child(GameObject parent, string name) {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.localPosition = Vector3.zero;
        return child;
    }

    // A typed line in place of the mouse: "click NAME" or "slide NAME VALUE".
    public static void Command(string line) {
        // Words are split on single spaces, so a doubled space leaves an empty word and the line
        // falls through to the usage text. A name that Find misses, absent or inactive, does the
        // same.
        var words = line.Trim().Split(' ');
        var target = words.Length > 1 ? GameObject.Find(words[1]) : null;
        var button = target?.GetComponent<Button>();
        var slider = target?.GetComponent<Slider>();
        if (words[0] == "click" && button != null) {
            if (button.enabled) {
                button.onClick.Invoke();
            } else {
                Console.WriteLine(words[1] + " is locked");
            }
        } else if (words[0] == "slide" && slider != null && words.Length == 3 && float.TryParse(words[2], out var value)) {
            slider.value = value;
        } else {
            Console.WriteLine("usage: click NAME | slide NAME VALUE | quit");
        }
    }

    // In place of the rendered screen.
    public static string Status() {
        var drone = GameObject.Find("Drone");
        // The rotation applied to +Z gives the facing. Atan2(x, z) in degrees makes +Z read 0 and
        // +X read 90.
        var forward = drone.transform.rotation * new Vector3(0, 0, 1);
        var audio = drone.GetComponent<AudioSource>();
        var animator = drone.GetComponent<Animator>();
        var spinning = GameObject.FindGameObjectsWithTag("Roter").Any(r => r.GetComponent<RoterController>().enabled);
        var trails = GameObject.FindGameObjectsWithTag("TrailChild").Count(t => t.transform.parent != drone.transform);
        var lamps = new[] { "ScratchState", "DroneState", "SettingsState" }.Select(name => GameObject.Find(name))
            .Select(b => b.name + "=" + b.GetComponent<Image>().sprite?.name + (b.GetComponent<Button>().enabled ? "" : "(locked)"));
        // Enumerating a Transform gives its direct children, the list view's rows. Each must carry
        // a ListItemView or this throws.
        var rows = GameObject.Find("ListView").transform.Cast<Transform>().Select(row => row.GetComponent<ListItemView>().title.text);
        return FormattableString.Invariant($"drone {drone.transform.position} heading {Math.Atan2(forward.x, forward.z) * 180 / Math.PI:F0}")
            + $" audio {(audio.isPlaying ? audio.clip.name : "-")} animation {(animator.enabled ? animator.stateName : "-")}"
            + $" rotors {(spinning ? "spin" : "still")} trails {trails} camera {GameObject.Find("Main Camera").transform.position}"
            + $" {string.Join(" ", lamps)} list [{string.Join(", ", rows)}]";
    }
}
