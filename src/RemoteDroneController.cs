/*
 * Keeps one control record for the selected drone and sends it through a DroneServer that it
 * starts on listenPort. OnAction turns actions into axis values or named commands on currentData
 * and requests a send. Update sends on the next frame after a request, or about once a second
 * otherwise, and then clears the commands. Connection reports from DroneServer are copied into
 * currentInfo and posted to remoteDroneEventController on the context captured in Start. A change
 * of edit mode triggers an emergency command, and while editing, actions only force a resend.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = System.Object;

    public class RemoteDroneController : MonoBehaviour, IDroneController {
        public GameObject remoteDroneEventController;
        /// <summary>
        /// 10,000,000 ticks is one second, the longest Update waits before resending the current
        /// data without any new action.
        /// </summary>
        private const long MIN_SEND_INTERVAL_TICKS = 10000000L;

        public string id = "0";
        public int listenPort = 56789;
        private const string DEFAULT_ID = "0";

        /// <summary>
        /// Set by OnEditModeChanged. OnAction compares it with prevEditMode to detect a change.
        /// </summary>
        private volatile EditMode editMode;
        private EditMode prevEditMode;

        readonly private CtrlData currentData = new CtrlData();
        private readonly DroneInfo currentInfo = new DroneInfo();
        private SynchronizationContext context;
        private DroneServer droneServer;
        /// <summary>
        /// Set through Refresh by every action helper and cleared in Update.
        /// </summary>
        private volatile bool requestSend;
        /// <summary>
        /// Holds the value returned by droneServer.Update, which Update compares with DateTime.Now
        /// ticks.
        /// </summary>
        private long lastSendTicks;

        /// <summary>
        /// The context is captured before the server starts so that the Receive handler can post to
        /// it. The null check keeps a second Start from creating another server.
        /// </summary>
        void Start() {
            context = System.Threading.SynchronizationContext.Current;
            if (droneServer == null) {
                Debug.Log("RemoteDroneController#Start: start DroneServer");
                currentInfo.Clear();
                droneServer = new DroneServer(listenPort);
                droneServer.Receive += OnDroneConnectionChanged;
                droneServer.Start();
            }
        }

        private void OnDestroy() {
            StopServer();
        }

        private void Update() {
            // With no request, a send happens once DateTime.Now is more than one second past
            // lastSendTicks.
            if (requestSend || ((DateTime.Now.Ticks - lastSendTicks) > MIN_SEND_INTERVAL_TICKS)) {
                requestSend = false;
                if (droneServer != null) {
                    lastSendTicks = droneServer.Update(currentData);
                    // ClearCmds runs only after a send, so everything set by actions since the
                    // previous send goes out first.
                    currentData.ClearCmds();
                }
            }
        }
        
        public string GetId() {
            return id;
        }

        public void SetSpeedFactor(float roll, float pitch, float gaz, float yaw) {
            // do nothing
        }

        public void OnAction(ActionType actionType, int cmd, params float[] args) {
            // An edit-mode change in either direction first sends an emergency command. The change
            // is detected only when the next action arrives.
            if (editMode != prevEditMode) {
                prevEditMode = editMode;
                Emergency();
            }
            // In any mode other than EDIT_NON, the action is dropped and only a resend of the
            // current data is requested.
            if (editMode != EditMode.EDIT_NON) {
                Refresh();
                return;
            }
            // args may be null, and len guards each indexed read below.
            var len = args == null ? 0 : args.Length;
            switch(actionType) {
            case ActionType.ACTION_EMERGENCY:
            case ActionType.ACTION_RESET_ALL:
                Emergency();
                break;
            case ActionType.ACTION_STOP:
                StopMove();
                break;
            case ActionType.ACTION_TAKE_OFF:
                TakeOff();
                break;
            case ActionType.ACTION_LANDING:
                Landing();
                break;
            case ActionType.ACTION_SHOOT:
                Shoot();
                break;
            case ActionType.ACTION_PICTURE:
                Picture();
                break;
            case ActionType.ACTION_POLL:
                // do nothing
                break;
            case ActionType.ACTION_SET_ROLL:
                // Float arguments are truncated to int, so 12.9 becomes 12.
                if (len == 1) Roll((int)args[0]);
                break;
            case ActionType.ACTION_SET_PITCH:
                if (len == 1) Pitch((int)args[0]);
                break;
            case ActionType.ACTION_SET_GAZ:
                if (len == 1) Gaz((int)args[0]);
                break;
            case ActionType.ACTION_SET_YAW:
                if (len == 1) Yaw((int)args[0]);
                break;
            case ActionType.ACTION_SET_4_AXIS:
                // Arguments arrive in roll, pitch, gaz, yaw order.
                if (len == 4) Move((int)args[0], (int)args[1], (int)args[2], (int)args[3]);
                break;
            case ActionType.ACTION_CAP:
                // A zero angle is skipped entirely.
                if (len == 1 && args[0] != 0) Cap((int)args[0]);
                break;
            case ActionType.ACTION_FLIP:
                Flip(cmd);
                break;
            case ActionType.ACTION_LIGHT:
                // The first argument feeds both left and right; { 40, 0 } gives Light(40, 40).
                if (len >= 1) Light((int)args[0], (int)args[0]);
                break;
            case ActionType.ACTION_GRAB:
                Grab(cmd);
                break;
            default:
                Debug.Log("OnAction:id=" + id + ",actionType=" + actionType + ", cmd=" + cmd + ", num args=" + args.Length);
                break;
            }
        }

        /// <summary>
        /// Signature of the handler that Start subscribes to droneServer.Receive.
        /// </summary>
        public delegate void ReceiveEventHandler(object sender, ConnectionState connectionState, DroneInfo info);
        
        /// <summary>
        /// The info is copied into currentInfo, and the handler receives that shared instance
        /// rather than the argument. Posting needs the context set in Start.
        /// </summary>
        public void OnDroneConnectionChanged(object sender, ConnectionState connectionState, DroneInfo info) {
            currentInfo.Set(info);
            if (remoteDroneEventController != null) {
                context.Post(_ => {
                    ExecuteEvents.Execute<IRemoteDroneEventController>(remoteDroneEventController, null,
                        (x, y) => { x.OnDroneConnectionChanged(connectionState, currentInfo);} );
                }, null);
            }
        }
        
        public void OnEditModeChanged(EditMode editMode) {
            this.editMode = editMode;
        }

        public List<DroneInfo> GetAvailable() {
            // Returns null before Start and after the server is stopped.
            return droneServer == null ? null : droneServer.GetAvailables();
        }

        public void Select(string id) {
            if (droneServer != null) {
                droneServer.Select(id);
            } else {
                Debug.Log("RemoteDroneController#already stopped?");
            }
        }
        
        private void StopServer() {
            if (droneServer != null) {
                droneServer.Stop();
                droneServer = null;
                Debug.Log("RemoteDroneController#StopServer: finished");
            }
        }
        
        private void Refresh() {
            requestSend = true;
        }

        /// <summary>
        /// Unlike TakeOff and Landing, Emergency, Shoot and Picture set their command without
        /// calling Clear first.
        /// </summary>
        private void Emergency() {
            currentData.Set("emergency");
            Refresh();
        }

        private void StopMove() {
            currentData.Clear();
            Refresh();
        }

        private void TakeOff() {
            currentData.Clear();
            currentData.Set("takeoff");
            Refresh();
        }

        private void Landing() {
            currentData.Clear();
            currentData.Set("landing");
            Refresh();
        }

        private void Shoot() {
            currentData.Set("shoot");
            Refresh();
        }

        private void Picture() {
            currentData.Set("picture");
            Refresh();
        }

        private void Flip(int dir) {
            switch (dir) {
                // These codes match the ones HttpServer sends for "/flip". An unknown code is
                // logged, yet the unchanged data is still resent.
                case 1: currentData.Set("flip").Add("front"); break;
                case 2: currentData.Set("flip").Add("back"); break;
                case 4: currentData.Set("flip").Add("right"); break;
                case 8: currentData.Set("flip").Add("left"); break;
                default:
                    Debug.Log("Unexpected flip value " + dir);
                    break;
            }
            Refresh();
        }

        private void Grab(int openClose) {
            switch (openClose) {
                // 1 opens, 2 closes and 3 toggles. As in Flip, an unknown code still requests a
                // send.
                case 1: currentData.Set("open"); break;
                case 2: currentData.Set("close"); break;
                case 3: currentData.Set("toggle"); break;
                default:
                    Debug.Log("Unexpected grab value " + openClose);
                    break;
            }
            Refresh();
        }

        private void Cap(int angle) {
            // An angle outside -180..180 is logged, and no send is requested.
            if (angle >= -180 && angle <= 180) {
                currentData.Set("cap").Add(angle);
                Refresh();
            } else {
                Debug.Log("Unexpected cap value " + angle);
            }
        }
        
        private void Light(int left, int right) {
            // Both values must lie in 0..100 inclusive, or nothing is sent.
            if (left >= 0 && left <= 100
                && right >= 0 && right <= 100) {
                currentData.Set("light").Add(left).Add(right);
                Refresh();
            } else {
                Debug.Log("Unexpected light value, left=" + left + ",right=" + right);
            }
        }

        private void Roll(int roll) {
            currentData.Roll = roll;
            Refresh();
        }

        private void Pitch(int pitch) {
            currentData.Pitch = pitch;
            Refresh();
        }

        private void Gaz(int gaz) {
            currentData.Gaz = gaz;
            Refresh();
        }

        private void Yaw(int yaw) {
            currentData.Yaw = yaw;
            Refresh();
        }

        /// <summary>
        /// Sets all four axes in a single step and requests one send for them.
        /// </summary>
        private void Move(int roll, int pitch, int gaz, int yaw) {
            currentData.Roll = roll;
            currentData.Pitch = pitch;
            currentData.Gaz = gaz;
            currentData.Yaw = yaw;
            Refresh();
        }
    } // class RemoteDroneController
