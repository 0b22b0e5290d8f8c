/*
 * Stand-in for the Unity engine's objects and player loop: GameObject, Component, MonoBehaviour
 * and Transform, with Time, Screen, Input, KeyCode and Cursor. There is no engine to run the
 * loop, so the host drives it through Engine: it sets the frame's input, then Engine.Frame calls
 * Start once on each new behaviour, then Update, then OnGUI on every live one, finding these
 * private methods by name as the engine does.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Destroys at once: a component leaves its GameObject and its OnDestroy runs; a GameObject
        /// takes all its components with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    foreach (var component in go.components.ToArray())
                        Destroy(component);
                    Engine.Objects.Remove(go);
                    break;
                case Component component when component.gameObject.components.Remove(component):
                    Engine.Call(component, "OnDestroy");
                    break;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _active && Engine.Objects.Contains(this);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object and runs its Awake.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in components)
                if (component is T match)
                    return match;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public static class Time
    {
        /// <summary>Seconds of game time; Engine.Frame advances it, and the host may add more.</summary>
        public static float time { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);

        public static Vector2 mouseScrollDelta => Engine.Wheel;
    }

    public enum KeyCode
    {
        None,
        Escape,
        Home,
        PageUp,
        PageDown,
        UpArrow,
        DownArrow,
        Alpha0,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        E,
        I,
        O,
        P,
        Q,
        R,
        T,
        U,
        W,
        Y,
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// The host's side of the stand-in engine: the scene's objects and boxes, the input of the
    /// coming frame, what the last frame drew, and the frame itself.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>Keys held down for the coming frame only.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>The mouse wheel's movement in the coming frame only.</summary>
        public static Vector2 Wheel;

        /// <summary>
        /// Text of the button to click in the coming frame: the first button drawn whose text
        /// contains it returns true.
        /// </summary>
        public static string Click;

        /// <summary>Every text a Label or Button drew in the last frame, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Runs one frame after FrameTime seconds, then forgets the frame's input.
        /// </summary>
        public static void Frame()
        {
            Time.time += FrameTime;
            Drawn.Clear();
            foreach (var behaviour in Live())
            {
                if (behaviour.started)
                    continue;
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Live())
                Call(behaviour, "Update");
            foreach (var behaviour in Live())
                Call(behaviour, "OnGUI");

            Pressed.Clear();
            Wheel = Vector2.zero;
            Click = null;
        }

        /// <summary>Adds a solid axis-aligned box from min to max on the named layer.</summary>
        public static void AddBox(Vector3 min, Vector3 max, string layer)
        {
            Physics.Boxes.Add(new Physics.Box { Min = min, Max = max, Layer = LayerMask.Layer(layer) });
        }

        /// <summary>Destroys every object and box, as loading a new scene does.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray())
                Object.Destroy(go);
            Physics.Boxes.Clear();
        }

        /// <summary>Each call re-reads the scene, so a behaviour destroyed mid-frame is skipped.</summary>
        private static IEnumerable<MonoBehaviour> Live()
        {
            foreach (var go in Objects.ToArray())
                foreach (var component in go.components.ToArray())
                    if (component is MonoBehaviour behaviour && go.activeInHierarchy
                        && go.components.Contains(component))
                        yield return behaviour;
        }

        /// <summary>Calls the component's method of that name, if it has one, with args.</summary>
        internal static void Call(Component component, string method, params object[] args)
        {
            component.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }
}
