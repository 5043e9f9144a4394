/*
 * Runs an HTTP listener on a background thread that turns GET paths into drone actions and
 * forwards them, with Scratch and drone connection state, to the droneEventController object
 * through Unity's ExecuteEvents. Start captures the main thread's SynchronizationContext and must
 * run before any request arrives, because every event is posted through it so that handlers run on
 * that thread rather than on the listener thread. Each request refreshes a Scratch timestamp and
 * each drone report refreshes a drone timestamp. Update marks either side disconnected once its
 * timestamp is more than two seconds old. Connection changes are posted only when the volatile
 * flag actually flips.
 */
using System;
using System.Net;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;

public class HttpServer : MonoBehaviour, IRemoteDroneEventController {
    public GameObject droneEventController;
    /// <summary>
    /// 20,000,000 ticks of 100 ns each is two seconds without a request or drone report before that
    /// side is treated as disconnected.
    /// </summary>
    private const long MAX_UPDATE_INTERVAL_TICKS = 20000000L;

    public string path = "http://*:";
    public int port = 23456;

    private SynchronizationContext context;
    private HttpListener listener;
    private Thread serverThread;
    private volatile bool scratchConnected;
    private volatile bool droneConnected;
    /// <summary>
    /// These 64-bit tick values are written from the listener thread and read in Update on the main
    /// thread, hence the Interlocked reads and writes.
    /// </summary>
    private long lastScratchUpdateTime;
    private long lastDroneUpdateTime;
    private const string DEFAULT_ID = "0";

    void Start() {
        // Fails at startup when the target object has no component handling IDroneEventController,
        // since every action and state change is sent only to that interface.
        if (!ExecuteEvents.CanHandleEvent<IDroneEventController>(droneEventController)) {
            throw new MissingMethodException();
        }
        // Captured on the main thread before the listener thread starts, because Post calls from
        // that thread depend on it being set.
        context = SynchronizationContext.Current;
        Initialize(path, port);
    }

    public void OnDestroy() {
        Stop();
    }

    void Update() {
        // UpdateScratchConnection(false) also resets the timestamp, so while idle this runs about
        // every two seconds but posts DISCONNECTED only on the first call after the flag was true.
        if (DateTime.Now.Ticks - Interlocked.Read(ref lastScratchUpdateTime) > MAX_UPDATE_INTERVAL_TICKS) {
            UpdateScratchConnection(false);
        }
        if (DateTime.Now.Ticks - Interlocked.Read(ref lastDroneUpdateTime) > MAX_UPDATE_INTERVAL_TICKS) {
            UpdateDroneConnection(false, null);
        }
    }

    private void Initialize(string path, int port) {
        serverThread = new Thread(Listen);
        serverThread.Start();
    }

    /// <summary>
    /// Serves requests one at a time: GetContext blocks until a request arrives, and Process
    /// answers it before the next one is accepted.
    /// </summary>
    private void Listen() {
        Debug.Log("Listen:");
        listener = new HttpListener();
        listener.Prefixes.Add(path + port + "/");
        listener.Start();
        UpdateScratchConnection(false);
        for (;;) {
            try {
                var context = listener.GetContext();
                Process(context);
            } catch (ThreadAbortException) {
                UpdateScratchConnection(false);
                Debug.Log("HttpServer#Listen: ThreadAbortException");
                break;
            } catch (Exception e) {
                UpdateScratchConnection(false);
                Debug.Log("HttpServer#Listen: exception" + e);
            }
        }
    }

    private void Stop() {
        if (serverThread != null) {
            // The abort surfaces as ThreadAbortException inside Listen's loop, which then exits
            // before the listener is stopped below.
            serverThread.Abort();
            serverThread = null;
        }
        if (listener != null) {
            listener.Stop();
            listener = null;
        }
        UpdateScratchConnection(false);
        Debug.Log("HttpServer#Stop:finished");
    }

    private void Process(HttpListenerContext context) {

        var req = context.Request;
        var res = context.Response;
        // This is the default. The handlers overwrite it only to reject a request, with 400 there
        // or 405 below.
        res.StatusCode = (int)HttpStatusCode.OK;
        switch (req.HttpMethod) {
            case "GET":
                HandleGET(req, res);
                break;
            case "POST":
                HandlePOST(req, res);
                break;
            default:
                Debug.Log("HttpServer#Process: unknwon method," + req.HttpMethod);
                res.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                break;
        }
        // Any request, including a rejected one, counts as Scratch contact and holds off the
        // two-second timeout.
        UpdateScratchConnection(true);
        // Close sends the status set above to the client.
        res.Close();
    }

    private void HandleGET(HttpListenerRequest req, HttpListenerResponse res) {
        var path = req.Url.AbsolutePath;
        switch (path) {
            case "/emergency":
            // "/" is treated the same as "/emergency".
            case "/":
                SendEventMessage(ActionType.ACTION_EMERGENCY);
                break;
            case "/stop":
                SendEventMessage(ActionType.ACTION_STOP);
                break;
            case "/takeoff":
                SendEventMessage(ActionType.ACTION_TAKE_OFF);
                break;
            case "/landing":
                SendEventMessage(ActionType.ACTION_LANDING);
                break;
            case "/shoot":
                SendEventMessage(ActionType.ACTION_SHOOT);
                break;
            case "/picture":
                SendEventMessage(ActionType.ACTION_PICTURE);
                break;
            case "/reset_all":
                SendEventMessage(ActionType.ACTION_RESET_ALL);
                break;
            // Sends nothing. Its only effect is the Scratch contact that Process records.
            case "/poll":
                // do nothing
                break;
            default:
                // Any other path is parsed by the string overload as an action with arguments in
                // the path.
                HandleGET(path, res);
                break;
        }
    }

    /// <summary>
    /// Handles paths of the form /action/direction/value. The path is percent-decoded and split on
    /// '/', so "/set_roll/左移動/30" gives ["", "set_roll", "左移動", "30"], of length 4, and a value of
    /// -30 because the direction word matches. Direction words are compared after decoding, while
    /// the action prefix is matched on the raw path.
    /// </summary>
    private void HandleGET(string path, HttpListenerResponse res) {
        var url = Uri.UnescapeDataString(path);
        var args = url.Split('/');
        var len = args != null ? args.Length : 0;
        if (path.StartsWith("/set_roll") && len == 4) {
            if (float.TryParse(args[3], out var value)) {
                // Only this move-left word negates the value. Any other word leaves it positive.
                if (args[2] == "左移動") {
                    value *= -1;
                }
                // The command code is 0, and the value travels in the float array.
                SendEventMessage(ActionType.ACTION_SET_ROLL, 0, new[] { value });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/set_pitch") && len == 4) {
            if (float.TryParse(args[3], out var value)) {
                // The backward word negates pitch.
                if (args[2] == "後進") {
                    value *= -1;
                }
                SendEventMessage(ActionType.ACTION_SET_PITCH, 0, new[] { value });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/set_gaz") && len == 4) {
            if (float.TryParse(args[3], out var value)) {
                // The descend word negates gaz.
                if (args[2] == "下降") {
                    value *= -1;
                }
                SendEventMessage(ActionType.ACTION_SET_GAZ, 0, new[] { value });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/set_yaw") && len == 4) {
            if (float.TryParse(args[3], out var value)) {
                // The left-turn word negates yaw.
                if (args[2] == "左旋回") {
                    value *= -1;
                }
                SendEventMessage(ActionType.ACTION_SET_YAW, 0, new[] { value });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/pitch_roll_yaw_gaz") && len == 10) {
            // 前後　左右　旋回　上下
            // 後進 数値 左移動 数値 左旋回 数値 下降 数値
            if (float.TryParse(args[3], out var p) &&
                float.TryParse(args[5], out var r) &&
                float.TryParse(args[7], out var y) &&
                float.TryParse(args[9], out var g)) {
                // Ten segments: the action, then a direction word and a number each for pitch,
                // roll, yaw and gaz in that order. All four numbers must parse, or the request
                // gets 400.
                if (args[2] == "後進") p *= -1;
                if (args[4] == "左移動") r *= -1;
                if (args[6] == "左旋回") y *= -1;
                if (args[8] == "下降") g *= -1;
                // Sent in roll, pitch, gaz, yaw order, unlike the path order;
                // "/pitch_roll_yaw_gaz/後進/10/a/20/左旋回/30/b/40" sends { 20, -10, 40, -30 }.
                SendEventMessage(ActionType.ACTION_SET_4_AXIS, 0, new[] { r, p, g, y });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }
        } else if (path.StartsWith("/cap") && len == 4) {
            // The left-turn word negates the angle.
            if (float.TryParse(args[3], out var angle)) {
                if (args[2] == "左旋回") {
                    angle *= -1;
                }
                SendEventMessage(ActionType.ACTION_CAP, 0, new[] { angle });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/flip") && len == 3) {
            // Direction words map to codes 1 front, 2 back, 4 right and 8 left, passed as the
            // command code with no float arguments.
            switch (args[2]) {
                case "前":
                    SendEventMessage(ActionType.ACTION_FLIP, 1);
                    break;
                case "後":
                    SendEventMessage(ActionType.ACTION_FLIP, 2);
                    break;
                case "右":
                    SendEventMessage(ActionType.ACTION_FLIP, 4);
                    break;
                case "左":
                    SendEventMessage(ActionType.ACTION_FLIP, 8);
                    break;
                default:
                    Debug.Log("unexpected argument," + path);
                    res.StatusCode = (int)HttpStatusCode.BadRequest;
                    break;
            }
        } else if (path.StartsWith("/light") && len >= 3) {
            // Only the first argument is read. Extra segments pass because the length check is a
            // minimum, and the value is sent as { intensity, 0 }.
            if (float.TryParse(args[2], out var intensity)) {
                SendEventMessage(ActionType.ACTION_LIGHT, 0, new[] { intensity, 0f });
            } else {
                Debug.Log("unexpected argument," + path);
                res.StatusCode = (int)HttpStatusCode.BadRequest;
            }
        } else if (path.StartsWith("/grab") && len == 3) {
            // The close word maps to 2, the open word to 1 and the combined open/close word to 3,
            // each passed as the command code.
            switch (args[2]) {
                case "閉じる":
                    SendEventMessage(ActionType.ACTION_GRAB, 2);
                    break;
                case "開く":
                    SendEventMessage(ActionType.ACTION_GRAB, 1);
                    break;
                case "開く←→閉じる":
                    SendEventMessage(ActionType.ACTION_GRAB, 3);
                    break;
                default:
                    Debug.Log("unexpected argument," + path);
                    res.StatusCode = (int)HttpStatusCode.BadRequest;
                    break;
            }
        } else {
            // Paths that match no prefix, or that have the wrong segment count, end here with 400.
            Debug.Log("unknwon action," + path);
            res.StatusCode = (int)HttpStatusCode.BadRequest;
        }
    }

    /// <summary>
    /// Only logs the path, so the response keeps the 200 set in Process.
    /// </summary>
    private void HandlePOST(HttpListenerRequest req, HttpListenerResponse res) {
        var path = req.Url.AbsolutePath;
        Debug.Log("HandlePOST:path=" + path);
    }

    /// <summary>
    /// Called from the listener thread and from Update. Every call refreshes the timestamp, but
    /// OnStateChanged is posted only when the flag changes, and the lambda captures isConnected so
    /// the handler sees the state at the moment of the change.
    /// </summary>
    private void UpdateScratchConnection(bool isConnected) {
        Interlocked.Exchange(ref lastScratchUpdateTime, DateTime.Now.Ticks);
        if (scratchConnected != isConnected) {
            scratchConnected = isConnected;
            if (droneEventController != null) {
                context.Post(_ => {
                    ExecuteEvents.Execute<IDroneEventController>(droneEventController, null,
                        (x, y) => { x.OnStateChanged(isConnected ? ConnectionState.CONNECTED : ConnectionState.DISCONNECTED);} );
                }, null);
            }
        }
    }
    
    private void SendEventMessage(ActionType actionType) {
        SendEventMessage(DEFAULT_ID, actionType, 0);
    }

    private void SendEventMessage(ActionType actionType, int cmd, params float[] args) {
        SendEventMessage(DEFAULT_ID, actionType, cmd, args);
    }

    /// <summary>
    /// Posts OnAction to the main thread. Nothing is sent when droneEventController is unset, and
    /// the args array is read only when the posted callback runs.
    /// </summary>
    private void SendEventMessage(string id, ActionType actionType, int cmd, params float[] args) {
        if (droneEventController != null) {
            context.Post(_ => {
                ExecuteEvents.Execute<IDroneEventController>(droneEventController, null,
                    (x, y) => { x.OnAction(id, actionType, cmd, args);} );
            }, null);
        }
    }

    /// <summary>
    /// Receives drone reports through IRemoteDroneEventController. Reports must keep arriving at
    /// least every two seconds, or Update's timeout marks the drone disconnected.
    /// </summary>
    public void OnDroneConnectionChanged(ConnectionState state, DroneInfo info) {
        Debug.Log("HttpServer#onRemoteDroneEvent:" + (info));
        UpdateDroneConnection(state == ConnectionState.CONNECTED, info);
    }

    /// <summary>
    /// Follows the same pattern as UpdateScratchConnection but also passes the drone info. The
    /// timeout in Update calls it with null info.
    /// </summary>
    private void UpdateDroneConnection(bool isConnected, DroneInfo info) {
        Interlocked.Exchange(ref lastDroneUpdateTime, DateTime.Now.Ticks);
        if (droneConnected != isConnected) {
            droneConnected = isConnected;
            if (droneEventController != null) {
                context.Post(_ => {
                    ExecuteEvents.Execute<IDroneEventController>(droneEventController, null,
                        (x, y) => { x.OnStateChanged(isConnected ? ConnectionState.CONNECTED : ConnectionState.DISCONNECTED, info);} );
                }, null);
            }
        }
    }
} // class HttpServer
