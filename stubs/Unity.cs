// Stand-in for the Unity engine (UnityEngine.dll): only the members that the plug-in, the example and
// the tests call. Objects die at once when destroyed; Time.PlayFrame plays one frame of the engine's loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        // Clones the object with its components, their field values and its children.
        public static GameObject Instantiate(GameObject original) => Clone(original, null);

        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (Component component in original.components.Where(c => c is not Transform))
                copy.Attach((Component)component.MemberwiseClone());
            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, copy.transform);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children)
                    Destroy(child.gameObject);
                foreach (Component component in gameObject.components)
                    Destroy(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                behaviour.Send("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Like Unity, runs the new behaviour's Awake before returning.
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);

        public bool TryGetComponent<T>(out T component) where T : Component =>
            (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            !this || (!includeInactive && !activeSelf)
                ? new T[0]
                : components.OfType<T>().Where(c => c)
                    .Concat(transform.children.SelectMany(
                        child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                    .ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            // The local rotation is kept as it is, unlike Unity, whose parent setter keeps the
            // world rotation and adjusts the local one.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Only a direct child with that exact name matches, unlike Unity, which also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child && child.gameObject.name == name);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Light : Behaviour
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // Unity calls its messages (Awake, Update, LateUpdate, OnDestroy) by name, private ones too.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Turns about z, then x, then y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) =>
            Turn(0f, 1f, 0f, y) * Turn(1f, 0f, 0f, x) * Turn(0f, 0f, 1f, z);

        private static Quaternion Turn(float axisX, float axisY, float axisZ, float degrees)
        {
            float half = degrees * Mathf.PI / 360f;
            float sin = (float)Math.Sin(half);
            return new Quaternion(axisX * sin, axisY * sin, axisZ * sin, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        public static float InverseLerp(float a, float b, float value) =>
            a != b ? Math.Clamp((value - a) / (b - a), 0f, 1f) : 0f;

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float Repeat(float t, float length) =>
            Math.Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        // Plays one frame: Update, then LateUpdate, of every live and enabled behaviour on an active object.
        public static void PlayFrame(float frameTime)
        {
            deltaTime = frameTime;
            MonoBehaviour.live.RemoveAll(behaviour => !behaviour);
            // No Start is ever sent, unlike Unity, which calls Start before a behaviour's first
            // Update.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
                {
                    if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                        behaviour.Send(message);
                }
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }
}
