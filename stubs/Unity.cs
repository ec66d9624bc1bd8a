// Stand-in for the Unity engine (UnityEngine, Events, SceneManagement, UI, TMPro): only the members
// the plug-in calls, plus Engine.Step, with which a host plays the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, F6 }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here, with OnDestroy run inside the call; Unity defers it to
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                Engine.objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour) Engine.Call(behaviour, "OnDestroy");
                if (component is not Transform) component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: Awake is not run later for behaviours added while inactive,
        /// and OnEnable and OnDisable never run, whereas Unity calls them on activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // The component gets a copy of the object's name, so renaming one leaves the other as
            // it was; in Unity a component's name is its GameObject's name.
            var component = new T { name = name };
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) Engine.Call(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<T>();
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.InChildren<T>(includeInactive)));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.InChildren<T>(includeInactive).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (!coroutine.Advance()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private Coroutine waitFor;
        private float waitUntil = float.MinValue;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs the routine to its next frame-long wait; true once it has finished.</summary>
        internal bool Advance()
        {
            // A coroutine here keeps running after its object is deactivated and stops only once
            // the owner is destroyed; Unity stops it when the GameObject is deactivated.
            while (!done && owner != null && stack.Count > 0)
            {
                if (Time.unscaledTime < waitUntil || (waitFor != null && !waitFor.done)) return false;
                waitFor = null;
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine other: waitFor = other; return false;
                    case WaitForSecondsRealtime wait: waitUntil = Time.unscaledTime + wait.seconds; return false;
                    default: return false;
                }
            }
            return done = true;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    /// <summary>The engine's frame loop, played by the host.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Coroutine> coroutines = new();
        public static IReadOnlyList<GameObject> Objects => objects;

        /// <summary>One frame: Start once, then Update on every active, enabled behaviour, then coroutines.</summary>
        public static void Step(float deltaTime)
        {
            // deltaTime always equals the unscaled step here, as this stub has no time scale; in
            // Unity it is scaled by Time.timeScale.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in objects.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>().ToArray()))
            {
                if (behaviour.destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.Advance()) coroutines.Remove(coroutine);
            }
            Input.pressed.Clear();
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                var result = info.Invoke(behaviour, null);
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
                return;
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new();
        /// <summary>Host side: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
    }

    public struct Color
    {
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// sceneLoaded fires at once here, for a scene that loads nothing; Unity loads the scene in
        /// a later frame and raises the event after loading.
        /// </summary>
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    /// <summary>A menu toggle; setting isOn as a user does runs its callback.</summary>
    public sealed class Toggle : MonoBehaviour
    {
        private bool on;
        internal UnityAction<bool> onValueChanged;

        public bool isOn
        {
            get => on;
            // The callback runs on every set, even when the value is unchanged; Unity's Toggle
            // skips it when isOn already holds that value.
            set { on = value; onValueChanged?.Invoke(value); }
        }

        internal void Init(bool value) => on = value;
    }

    /// <summary>A menu slider; setting value as a user does runs its callback.</summary>
    public sealed class Slider : MonoBehaviour
    {
        private float current;
        internal UnityAction<float> onValueChanged;
        public float minValue, maxValue;

        public float value
        {
            get => current;
            // The callback runs on every set, even when the clamped value is unchanged, unlike
            // Unity's Slider, which skips it then.
            set { current = Mathf.Clamp(value, minValue, maxValue); onValueChanged?.Invoke(current); }
        }

        internal void Init(float value) => current = value;
    }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
