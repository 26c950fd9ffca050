// Plain stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Networking), which
// can't be had here. It holds only the members the plug-in uses, written from its callers: game
// objects, components, transforms and rect geometry work for real; Frames is the host's player
// loop; UI components are plain fields (no layout, no renderer); a network message is serialized
// and handed straight to the client that the connection leads to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates just the engine parts the plug-in touches. GameObject keeps its components and
    /// wakes MonoBehaviours when it and its parents are active. Frames keeps every behaviour ever
    /// added and, on each step, sends Update and then LateUpdate by reflection to those that are
    /// awake, enabled and in an active hierarchy. Transforms hold positions relative to their
    /// parents, and RectTransform derives its position from anchors, pivot and size. Networking
    /// serializes doubles and hands them straight to the receiving client's handler.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return string.Concat(new[] { color.r, color.g, color.b }.Select(c => ((int)Math.Round(Mathf.Clamp01(c) * 255f)).ToString("X2")));
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        // A uniform point inside the sphere of radius 1, by rejection from the cube around it.
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3((float)source.NextDouble() * 2f - 1f, (float)source.NextDouble() * 2f - 1f, (float)source.NextDouble() * 2f - 1f);
                    if (Vector3.Distance(p, Vector3.zero) <= 1f) return p;
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Only Frames.Step moves these clocks, and it moves time and unscaledTime together, so
        /// they never differ here, unlike Unity, where Time.timeScale can make them differ.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        F2 = 284
    }

    public static class Input
    {
        /// <summary>
        /// True only during the Step that was given the key, unlike Unity, which reads the
        /// keyboard.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Frames.pressed.Contains(key);
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard error, not to a Unity console or log file.
        /// </summary>
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>
    /// The host's player loop, in place of the engine's: each step advances the clocks, holds the
    /// given keys down for that frame, then calls Update and LateUpdate (of any visibility) on the
    /// awake, enabled behaviours of active objects.
    /// </summary>
    public static class Frames
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static void Step(float deltaTime, params KeyCode[] keys)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            pressed.UnionWith(keys);
            // Start, OnEnable, FixedUpdate and OnDisable are never sent, unlike in Unity; only
            // Awake, Update and LateUpdate reach behaviours.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (behaviour.awake && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, message);
                }
            }
            pressed.Clear();
        }

        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class Object
    {
        public string name;

        // There are no scenes to load here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class Shader : Object
    {
        // No shader is loaded without a renderer, so none is found.
        public static Shader Find(string name) => null;
    }

    public class Material : Object
    {
        public Shader shader;

        /// <summary>
        /// Copies only the shader, unlike Unity, whose copy constructor takes all of the source
        /// material's properties.
        /// </summary>
        public Material(Material source) { shader = source != null ? source.shader : null; }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain field, null until set, unlike Unity, where Camera.main finds the enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Of the given types, only RectTransform is used, to pick the transform. The others
            // are not added, unlike Unity, which adds a component of each.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// A component's Awake runs at once on an active object, else when the object first
        /// becomes active.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frames.behaviours.Add(behaviour);
            if (activeInHierarchy) Wake(component);
            return component;
        }

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) WakeAll();
        }

        private void WakeAll()
        {
            foreach (Component component in components.ToArray()) Wake(component);
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).gameObject.activeSelf) transform.GetChild(i).gameObject.WakeAll();
            }
        }

        private static void Wake(Component component)
        {
            if (component.awake || !(component is MonoBehaviour)) return;
            component.awake = true;
            Frames.Send(component, "Awake");
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
            {
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;

        public Quaternion rotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public virtual Vector3 position
        {
            // Adds the parent's position without rotation or scale, unlike Unity, where the
            // parents' rotation and localScale also apply.
            get => (parent != null ? parent.position : Vector3.zero) + localPosition;
            set => localPosition = value - (parent != null ? parent.position : Vector3.zero);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (this.parent != null) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    /// <summary>
    /// A rect's pivot sits at anchoredPosition from its anchor point in the parent's rect; the
    /// world position and the corners follow from that, the pivot and the size.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        public Rect rect
        {
            get
            {
                Rect outer = parent is RectTransform p ? p.rect : default;
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * outer.width;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * outer.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private Vector3 AnchorPoint
        {
            get
            {
                if (!(parent is RectTransform p)) return parent != null ? parent.position : Vector3.zero;
                Rect outer = p.rect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return p.position + new Vector3(outer.x + ax * outer.width, outer.y + ay * outer.height, 0f);
            }
        }

        public override Vector3 position
        {
            get => AnchorPoint + new Vector3(anchoredPosition.x, anchoredPosition.y, 0f);
            set
            {
                Vector3 local = value - AnchorPoint;
                anchoredPosition = new Vector2(local.x, local.y);
            }
        }

        /// <summary>
        /// Fills bottom-left, top-left, top-right, bottom-right, as the engine does.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Vector3 p = position;
            fourCornersArray[0] = new Vector3(p.x + r.x, p.y + r.y, p.z);
            fourCornersArray[1] = new Vector3(p.x + r.x, p.y + r.y + r.height, p.z);
            fourCornersArray[2] = new Vector3(p.x + r.x + r.width, p.y + r.y + r.height, p.z);
            fourCornersArray[3] = new Vector3(p.x + r.x + r.width, p.y + r.y, p.z);
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
        public bool childControlWidth;
        public bool childControlHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            PreferredSize
        }

        public FitMode horizontalFit;
        public FitMode verticalFit;
    }
}

namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void Write(double value) => stream.Write(BitConverter.GetBytes(value));

        internal byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly byte[] bytes;
        private int position;

        internal NetworkReader(byte[] bytes) { this.bytes = bytes; }

        public double ReadDouble()
        {
            double value = BitConverter.ToDouble(bytes, position);
            position += sizeof(double);
            return value;
        }
    }

    public class NetworkMessage
    {
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg message = new TMsg();
            message.Deserialize(reader);
            return message;
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        internal void Receive(short msgType, byte[] bytes)
        {
            if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler)) handler(new NetworkMessage { reader = new NetworkReader(bytes) });
        }
    }

    /// <summary>
    /// A connection to one client, set by the host: what is sent arrives at that client at once.
    /// </summary>
    public class NetworkConnection
    {
        public NetworkClient client;

        public bool Send(short msgType, MessageBase msg)
        {
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            if (client == null) return false;
            client.Receive(msgType, writer.ToArray());
            return true;
        }
    }

    public static class NetworkServer
    {
        public static bool active;
    }

    public class NetworkManager
    {
        public static NetworkManager singleton;
        public NetworkClient client;
    }
}
