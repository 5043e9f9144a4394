// Stand-in for the Unity engine, not Unity's code: the UI widgets, UnityEvent and the event system
// calls that the scripts use. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) {
            calls.Add(call);
        }

        public void Invoke() {
            foreach (var call in calls.ToArray()) {
                call();
            }
        }
    }

    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) {
            calls.Add(call);
        }

        public void Invoke(T0 arg0) {
            foreach (var call in calls.ToArray()) {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.UI {
    public class Button : Behaviour {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Image : Behaviour {
        public Sprite sprite;
    }

    public class Text : Behaviour {
        public string text;
    }

    public class Slider : Behaviour {
        private float current;
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        // A new value is passed on to the listeners.
        public float value {
            get { return current; }
            set {
                // Any float is kept here, so slide Roll 100 stores 100. Unity clamps the value to
                // the slider's minValue and maxValue, which are 0 to 1 by default.
                if (current != value) {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }
}

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler {
    }

    public class BaseEventData {
    }

    public static class ExecuteEvents {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        // Calls the function on each component of the object that implements T.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
            // Handlers are called here whether or not they are enabled, while Unity skips inactive
            // or disabled ones.
            var handlers = target.components.OfType<T>().ToArray();
            foreach (var handler in handlers) {
                functor(handler, eventData);
            }
            return handlers.Length > 0;
        }

        public static bool CanHandleEvent<T>(GameObject target) where T : IEventSystemHandler {
            return target.components.OfType<T>().Any();
        }
    }
}
