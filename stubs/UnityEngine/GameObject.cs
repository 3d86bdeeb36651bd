// Stand-in for Unity's scene hierarchy (UnityEngine.GameObject, Component, Transform, Behaviour,
// MonoBehaviour and coroutines): written from how the mod and the game's stand-in call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private bool m_building;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Bind(this);
            m_components.Add(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept here, while Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf || m_building) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            // Components that woke before get no OnEnable on reactivation here, unlike Unity,
            // which calls it again.
            if (!was && activeInHierarchy) Wake();
            else if (was && !activeInHierarchy) foreach (Behaviour b in Walk().OfType<Behaviour>()) b.Disabled();
        }

        // ---- components ----

        internal IEnumerable<Component> AllComponents() { return m_components.ToArray(); }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Bind(this);
            m_components.Add(c);
            return c;
        }

        internal void Detach(Component c) { m_components.Remove(c); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Walk(includeInactive).OfType<T>().ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, while Unity's GetComponentInParent skips them
            // unless includeInactive is passed.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Every live component in this object and below it, parents first.
        internal IEnumerable<Component> Walk(bool includeInactive = true)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed) yield return c;
            foreach (Transform child in transform)
                foreach (Component c in child.gameObject.Walk(includeInactive)) yield return c;
        }

        // Awake (then OnEnable) for every component that has not woken yet, once active.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Walk(false).ToList())
                if (!c.m_destroyed && c.gameObject.activeInHierarchy) c.Wake();
        }

        internal void MarkInactiveWhileBuilding() { m_building = true; }

        internal void FinishBuilding(bool active)
        {
            m_building = false;
            m_activeSelf = active;
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.OnDestroyed();
            foreach (Component c in m_components.ToList()) if (!(c is Transform)) c.OnDestroyed();
            transform.SetParent(null, false);
            transform.OnDestroyed();
            base.OnDestroyed();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every type but Sphere and Capsule gets a BoxCollider here, while Unity gives a
            // Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;
        internal bool m_awake;

        internal void Bind(GameObject go) { m_gameObject = go; }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal virtual void Wake()
        {
            if (m_awake) return;
            m_awake = true;
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            m_gameObject?.Detach(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_awake || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Messages.Send(this, "OnEnable"); else Messages.Send(this, "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override void Wake()
        {
            if (m_awake) return;
            base.Wake();
            if (this is MonoBehaviour mb) Loop.Register(mb);
            Messages.Send(this, "Awake");
            if (m_enabled && !m_destroyed) Messages.Send(this, "OnEnable");
        }

        internal void Disabled()
        {
            if (m_awake && m_enabled) Messages.Send(this, "OnDisable");
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            if (m_awake)
            {
                if (m_enabled && gameObject != null && gameObject.activeInHierarchy) Messages.Send(this, "OnDisable");
                Messages.Send(this, "OnDestroy");
            }
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Loop.StartCoroutine(co);
            return co;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.m_destroyed) p = null;
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            // Only position and rotation are kept here, while Unity's worldPositionStays also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            // Moving under an inactive parent sends no OnDisable here, though Unity sends it.
            if (gameObject != null && !wasActive && gameObject.activeInHierarchy) gameObject.Wake();
        }

        public IEnumerator GetEnumerator() { return m_children.ToList().GetEnumerator(); }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { m_localRotation = Quaternion.Euler(value); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        // A path of child names separated by '/', as Unity's Transform.Find takes it.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.m_children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }
    }

    /// <summary>
    /// This is a plain Transform, with none of Unity's anchors, pivot, sizeDelta or rect.
    /// </summary>
    public class RectTransform : Transform { }
}
