// Stand-in for the Unity engine (UnityEngine), which can't be had outside the game: objects and
// components in a hierarchy, the messages Unity sends them, 2D/3D math and a screen-space UI layout
// with no rotation or scale. Engine.RunFrame is a stand-in-only call that runs one frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Destruction here is immediate: OnDestroy runs and the object compares equal to null
        /// before Destroy returns, whereas Unity defers it until after the current frame's update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.DestroyNow();
            }
            else if (obj is Component c && !(c is Transform) && obj != null)
            {
                c.gameObject.Remove(c);
            }
        }

        internal void MarkDestroyed() => _destroyed = true;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        /// <summary>A RectTransform among the component types replaces the plain Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the enabled
        /// behaviours below the object as its active state in the hierarchy flips.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake is sent at once even when the object is inactive in the hierarchy; Unity holds
            // it back until the object is first activated.
            Engine.Send(c, "Awake");
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            if (c is Behaviour b)
            {
                Engine.s_behaviours.Add(b);
            }
        }

        internal void Remove(Component c)
        {
            if (c is Behaviour b)
            {
                Engine.s_behaviours.Remove(b);
            }
            // Only OnDestroy is sent; Unity sends OnDisable first to an enabled behaviour on an
            // active object.
            Engine.Send(c, "OnDestroy");
            c.MarkDestroyed();
            _components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (this == null)
            {
                return;
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in _components.ToArray())
            {
                Remove(c);
            }
            transform.SetParent(null, false);
            MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(includeInactive, found);
            return found.ToArray();
        }

        private void Collect<T>(bool includeInactive, List<T> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(includeInactive, found);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _started;
        /// <summary>
        /// Toggling enabled here sends no OnEnable or OnDisable, unlike Unity; it only decides
        /// whether Start, Update, LateUpdate and the UI rebuild run.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>The player loop: Start once, then Update and LateUpdate for active behaviours, then the UI rebuild.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Unity's loop also runs FixedUpdate, physics and OnEnable; none of these happen here.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviour[] live = s_behaviours.ToArray();
            foreach (Behaviour b in live)
            {
                if (Runs(b) && !b._started)
                {
                    b._started = true;
                    Send(b, "Start");
                }
            }
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (Behaviour b in live)
                {
                    if (Runs(b))
                    {
                        Send(b, message);
                    }
                }
            }
            foreach (Behaviour b in s_behaviours.ToArray())
            {
                if (b is UI.Graphic g && Runs(g))
                {
                    g.Rebuild();
                }
            }
        }

        /// <summary>Destroys every object and sets the clock back, as a new scene would.</summary>
        public static void Reset()
        {
            foreach (Behaviour b in s_behaviours.ToArray())
            {
                if (b != null)
                {
                    Object.Destroy(b.gameObject);
                }
            }
            Time.time = 0f;
        }

        private static bool Runs(Behaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!s_messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = c.GetType(); method == null && t != typeof(Component); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            // An exception from a message leaves this frame at once with its original stack; Unity
            // logs such an exception and carries on with the other behaviours.
            try
            {
                method?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        /// <summary>
        /// position can only be read here, so objects are placed through localPosition; Unity's
        /// Transform also sets position.
        /// </summary>
        public Vector3 position => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Keeps the local position, rotation and scale: everything here is parented before it is placed.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (worldPositionStays)
            {
                throw new NotSupportedException("The stand-in keeps local values only.");
            }
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }
    }

    /// <summary>
    /// UI layout: size = (anchorMax - anchorMin) x parent size + sizeDelta, and anchoredPosition
    /// places the pivot against the anchors. A RectTransform with no RectTransform parent has its
    /// pivot at anchoredPosition on screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(anchorMax - anchorMin, ParentSize) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        internal Vector2 ScreenPivot
        {
            get
            {
                if (!(parent is RectTransform p))
                {
                    // A root's screen pivot is just its anchoredPosition here; in Unity a root
                    // screen-space canvas sizes and places its own RectTransform to cover the
                    // screen, whatever these fields hold.
                    return anchoredPosition;
                }
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.ScreenPivot + p.rect.position + Vector2.Scale(anchor, p.rect.size) + anchoredPosition;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }

        /// <summary>
        /// The camera is ignored, the result is always true, and rotation and scale play no part;
        /// Unity projects through the camera for camera canvases and returns false when the point
        /// misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - rect.ScreenPivot;
            return true;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class Camera : Behaviour
    {
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2: the capsule's length lies along X, Y or Z.</summary>
        public int direction { get; set; } = 1;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Material : Object
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        /// <summary>
        /// Trailing zeros are dropped here, so (1, 2.5) prints as such; Unity writes a fixed number
        /// of decimals.
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##})";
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        internal N.Vector3 N => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        internal N.Quaternion Q;

        private Quaternion(N.Quaternion q) => Q = q;

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        /// <summary>Degrees; turns about Z, then X, then Y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            const float rad = (float)(Math.PI / 180.0);
            return new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, y * rad)
                * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitX, x * rad)
                * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitZ, z * rad));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.N, q.Q));
    }

    public struct Matrix4x4
    {
        // System.Numerics multiplies row vectors, so Unity's a * b (b first) is b * a here.
        private N.Matrix4x4 _m;

        private Matrix4x4(N.Matrix4x4 m) => _m = m;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 scale) => new Matrix4x4(
            N.Matrix4x4.CreateScale(scale.N) * N.Matrix4x4.CreateFromQuaternion(rot.Q) * N.Matrix4x4.CreateTranslation(pos.N));

        public Matrix4x4 inverse => N.Matrix4x4.Invert(_m, out N.Matrix4x4 inv) ? new Matrix4x4(inv) : default;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b._m * a._m);
        public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(N.Vector3.Transform(p.N, _m));
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        /// <summary>
        /// As with Vector2, Unity writes a fixed number of decimals where this stub drops trailing
        /// zeros.
        /// </summary>
        public override string ToString() => $"(x:{x:0.##}, y:{y:0.##}, width:{width:0.##}, height:{height:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        private static byte B(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
        public static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
    }

    /// <summary>
    /// Only these keys exist and their numbers differ from Unity's KeyCode, so a key kept as a
    /// number does not match the game's.
    /// </summary>
    public enum KeyCode
    {
        None,
        F7,
        F8,
        F9,
        LeftAlt,
        RightAlt,
        LeftControl,
        RightControl,
        LeftShift,
        RightShift,
    }
}
