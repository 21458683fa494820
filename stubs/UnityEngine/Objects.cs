// Stand-in for the Unity engine (UnityEngine): objects, the hierarchy, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj != null) Host.Defer(obj);
        }

        /// <summary>
        /// Has an empty body in this stub, unlike Unity, which moves the object into a scene that
        /// is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in Host.objects)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T found) return found;
            return null;
        }

        /// <summary>Destroys at once; Destroy defers to this at the end of the frame.</summary>
        internal virtual void Kill() => destroyed = true;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => (other == null || other is Object) && this == other as Object;

        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            Host.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Activated(!before);
        }

        internal void Activated(bool on)
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (on && !mb.awoken) mb.Wake();
                else if (on && mb.enabled) mb.Send(Message.OnEnable);
                else if (!on)
                {
                    if (mb.enabled) mb.Send(Message.OnDisable);
                    Host.StopCoroutines(mb);
                }
            }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.Activated(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform)) UseRectTransform();
                return transform;
            }
            for (Type t = componentType; t != null; t = t.BaseType)
                if (t.Assembly == typeof(Object).Assembly && (t.Namespace == "UnityEngine.UI" || t.Name == "Canvas"))
                    UseRectTransform();
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Host.behaviours.Add(mb);
                if (activeInHierarchy) mb.Wake();
            }
            return c;
        }

        void UseRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rt = new RectTransform { gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            foreach (Transform child in old.children) { child.parentT = rt; rt.children.Add(child); }
            components[components.IndexOf(old)] = rt;
            old.destroyed = true;
            transform = rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            foreach (Component c in components)
                if (c is T found) return found;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            Teardown(activeInHierarchy);
            transform.parentT?.children.Remove(transform);
        }

        void Teardown(bool wasActive)
        {
            foreach (Component c in components.ToArray()) c.Dispose(wasActive);
            destroyed = true;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Teardown(wasActive && child.gameObject.active);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal override void Kill()
        {
            // Destroying a Transform is skipped silently here. Unity refuses it too, but logs an
            // error saying to destroy the GameObject instead.
            if (destroyed || this is Transform) return;
            Dispose(gameObject.activeInHierarchy);
            gameObject.components.Remove(this);
        }

        internal void Dispose(bool wasActive)
        {
            if (this is MonoBehaviour mb && mb.awoken)
            {
                if (wasActive && mb.enabled) mb.Send(Message.OnDisable);
                Host.StopCoroutines(mb);
                mb.Send(Message.OnDestroy);
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed && gameObject.activeInHierarchy)
                    mb.Send(value ? Message.OnEnable : Message.OnDisable);
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);

        public void StopAllCoroutines() => Host.StopCoroutines(this);

        internal void Wake()
        {
            awoken = true;
            Send(Message.Awake);
            if (enabled && !destroyed && gameObject.activeInHierarchy) Send(Message.OnEnable);
        }

        /// <summary>Calls the message method of that name if the script has one, as Unity does; an exception is logged.</summary>
        internal void Send(Message message)
        {
            Type type = GetType();
            if (!messages.TryGetValue(type, out MethodInfo[] found))
            {
                found = new MethodInfo[7];
                for (int i = 0; i < found.Length; i++)
                    for (Type t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        found[i] = t.GetMethod(((Message)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[type] = found;
            }
            MethodInfo m = found[(int)message];
            if (m == null) return;
            try
            {
                if (m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator routine) StartCoroutine(routine);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentT;

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        internal Quaternion rotation => parentT is null ? localRotation : parentT.rotation * localRotation;
        internal Vector3 lossyScale => parentT is null ? localScale : Scale(parentT.lossyScale, localScale);

        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Scale(localScale, p);
            return parentT is null ? local : parentT.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            return new Vector3(Div(local.x, localScale.x), Div(local.y, localScale.y), Div(local.z, localScale.z));
        }

        static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool before = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                localRotation = parent is null ? rot : Quaternion.Inverse(parent.rotation) * rot;
                localScale = parent is null ? scale : new Vector3(Div(scale.x, parent.lossyScale.x), Div(scale.y, parent.lossyScale.y), Div(scale.z, parent.lossyScale.z));
            }
            if (before != gameObject.activeInHierarchy) gameObject.Activated(!before);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        /// <summary>The box in its own space; a root (the canvas) covers the screen.</summary>
        public Rect rect
        {
            get
            {
                // Any RectTransform without a RectTransform parent gets the full screen size here,
                // whether or not it holds a canvas, and its sizeDelta is ignored. In Unity, a root
                // without a canvas takes its size from sizeDelta.
                Vector2 size = new Vector2(Screen.width, Screen.height);
                if (parent is RectTransform p)
                {
                    Vector2 ps = p.rect.size;
                    size = new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal double until;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is dropped, so Host.Boot runs every marked method at boot whatever type it
        /// names. Unity runs each method at the point in loading that its type selects.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}
