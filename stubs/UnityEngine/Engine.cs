// Stand-in for the Unity engine, not Unity's code: physics, sound, animation, assets, the log and
// the player loop. Nothing is rendered or heard; clips and sprites are blank placeholders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public enum ForceMode {
        Force,
    }

    // Not a physics engine: no gravity and no collisions. Each fixed step turns that step's forces,
    // given in the body's own axes, into velocity, applies drag and moves the transform.
    public class Rigidbody : Component {
        public Vector3 velocity;
        public bool useGravity = true;
        public float drag;
        public float mass = 1f;
        private Vector3 force;

        public void Sleep() {
            velocity = force = Vector3.zero;
        }

        public void MoveRotation(Quaternion rotation) {
            transform.rotation = rotation;
        }

        public void AddRelativeForce(float x, float y, float z, ForceMode mode) {
            force += transform.rotation * new Vector3(x, y, z);
        }

        internal void Step() {
            velocity = (velocity + force / mass * Time.deltaTime) * Math.Max(0f, 1f - drag * Time.deltaTime);
            force = Vector3.zero;
            transform.position += velocity * Time.deltaTime;
        }
    }

    public class Sprite : Object {
    }

    public class AudioClip : Object {
    }

    public class AudioSource : Behaviour {
        public AudioClip clip;
        public bool isPlaying { get; private set; }

        public void Play() {
            isPlaying = true;
        }

        public void Stop() {
            isPlaying = false;
        }
    }

    public class Animator : Behaviour {
        // The state it was last told to play.
        public string stateName { get; private set; }

        public void Play(string stateName, int layer, float normalizedTime) {
            this.stateName = stateName;
        }
    }

    public static class Resources {
        // There are no resources.
        public static T Load<T>(string path) where T : Object {
            return null;
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }

        public static void LogError(object message) {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception) {
            Console.WriteLine(exception);
        }
    }

    // Unity's own part: the player loop.
    public static class Player {
        private static MainThreadContext context;

        // One frame: work posted to the main thread, Awake and Start for new behaviours, then
        // FixedUpdate with one physics step, Update and LateUpdate.
        public static void Frame() {
            if (context == null) {
                context = new MainThreadContext();
            }
            SynchronizationContext.SetSynchronizationContext(context);
            context.Run();
            var behaviours = Active().OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours.Where(b => !b.awoken)) {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
            foreach (var behaviour in behaviours.Where(b => !b.started && b.enabled)) {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            CallEach(behaviours, "FixedUpdate");
            foreach (var body in Active().OfType<Rigidbody>()) {
                body.Step();
            }
            CallEach(behaviours, "Update");
            CallEach(behaviours, "LateUpdate");
        }

        // Destroys every object, so each OnDestroy runs; work still posted is dropped.
        public static void Quit() {
            foreach (var gameObject in GameObject.scene.Where(g => g.transform.parent == null).ToArray()) {
                Object.Destroy(gameObject);
            }
            context?.Close();
            context = null;
        }

        private static Component[] Active() {
            return GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToArray();
        }

        private static void CallEach(MonoBehaviour[] behaviours, string method) {
            foreach (var behaviour in behaviours) {
                if (behaviour.started && behaviour.enabled && behaviour.gameObject.activeInHierarchy) {
                    Call(behaviour, method);
                }
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method) {
            try {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException);
            }
        }

        private class MainThreadContext : SynchronizationContext {
            private readonly Queue<Action> queue = new Queue<Action>();
            private bool closed;

            public override void Post(SendOrPostCallback callback, object state) {
                lock (queue) {
                    if (!closed) {
                        queue.Enqueue(() => callback(state));
                    }
                }
            }

            public void Run() {
                Action[] work;
                lock (queue) {
                    work = queue.ToArray();
                    queue.Clear();
                }
                foreach (var action in work) {
                    try {
                        action();
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
            }

            public void Close() {
                lock (queue) {
                    closed = true;
                    queue.Clear();
                }
            }
        }
    }
}
