// Stand-in for Unity's object model (UnityEngine.Object, ScriptableObject): written from how the
// mod calls it. A destroyed object compares equal to null, Destroy acts at the end of the frame,
// and Instantiate copies a whole hierarchy the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// Unity's serializer goes by [Serializable] and [NonSerialized], which .NET marks obsolete for its own serializers.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's flags are defined, with Unity's numeric values; its other flags do not
    /// exist here.
    /// </summary>
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Only None is defined, where Unity also offers InstanceID.
    /// </summary>
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        private static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();

        private int m_id;
        internal bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            m_id = ++s_nextId;
            s_live[m_id] = this;
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_id; }

        public override int GetHashCode() { return m_id; }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && m_destroyed;
        }

        private static bool IsNull(Object o) { return o is null || o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        // ---- destroying ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { Loop.Later(t, () => Destroy(obj)); return; }
            if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.OnDestroyed();
        }

        // What a destroyed object does; GameObject and Component take their hierarchy with them.
        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_id);
        }

        internal static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var now = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in now) DestroyImmediate(o);
            }
        }

        /// <summary>
        /// Empty body: there are no scene loads here for an object to survive, whereas Unity moves
        /// the root object into its own DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- finding ----

        internal static IEnumerable<Object> Live()
        {
            return s_live.Values.OrderBy(o => o.m_id).ToList();
        }

        /// <summary>
        /// The sortMode argument is ignored, and results always come in creation order (ascending
        /// instance ID), whereas Unity's None leaves the order unspecified.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Live().OfType<T>().Where(InScene).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        }

        // Like Unity, only live components on active objects are found, not the inactive templates.
        private static bool InScene(Object o)
        {
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            if (o is GameObject g) return g.activeInHierarchy;
            return true;
        }

        // ---- copying ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Copy(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Copy(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Copy(original, null, true, position, rotation);
        }

        private static Object Copy(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object o = original.CloneAsset();
                o.name = original.name + "(Clone)";
                return o;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(srcGo, map);
            foreach (var kv in map)
                if (kv.Key is Component from && !(from is Transform)) CopyFields(from, kv.Value, map);
            copy.name = srcGo.name + "(Clone)";
            Transform t = copy.transform;
            if (pos.HasValue)
            {
                t.SetParent(parent, false);
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent != null)
            {
                // Unity keeps the local values unless asked to keep the world pose.
                if (worldStays) { Vector3 p = srcGo.transform.position; Quaternion r = srcGo.transform.rotation; t.SetParent(parent, false); t.position = p; t.rotation = r; }
                else t.SetParent(parent, false);
            }
            else
            {
                t.localPosition = srcGo.transform.position;
                t.localRotation = srcGo.transform.rotation;
            }
            copy.Wake();
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.MarkInactiveWhileBuilding();
            map[src] = go;
            map[src.transform] = go.transform;
            go.layer = src.layer;
            go.tag = src.tag;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.AllComponents())
            {
                if (c is Transform) continue;
                map[c] = go.Attach(c.GetType());
            }
            foreach (Transform child in src.transform)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
            }
            go.FinishBuilding(src.activeSelf);
            return go;
        }

        // A copy made the way Unity's serializer makes one: public and [SerializeField] fields are
        // copied, plain [Serializable] classes and lists are copied deeply, and references to objects
        // inside the copied hierarchy point at the copies.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    object v = CopyValue(f.GetValue(from), map, 0);
                    if (v != Unserialized) f.SetValue(to, v);
                }
            }
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) return false;
            return f.IsPublic || f.GetCustomAttribute<SerializeField>() != null;
        }

        private static readonly object Unserialized = new object();

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map != null && map.TryGetValue(uo, out Object m) ? m : uo;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            // Past 20 levels of nesting, the value is shared with the original instead of copied,
            // whereas Unity's serializer stops at a depth of 10.
            if (depth > 20) return v;
            if (v is Array arr)
            {
                Array a = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) a.SetValue(Element(CopyValue(arr.GetValue(i), map, depth + 1)), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object o in (IList)v) list.Add(Element(CopyValue(o, map, depth + 1)));
                return list;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t) && !(v is IDictionary))
            {
                object copy = Activator.CreateInstance(t, true);
                CopyFields(v, copy, map);
                return copy;
            }
            // Unity does not serialize anything else, so the copy keeps what its constructor made.
            return Unserialized;
        }

        private static object Element(object v) { return v == Unserialized ? null : v; }

        // Instantiate of a plain asset (a mesh, a material, a ScriptableObject).
        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopyFields(this, copy, null);
            copy.hideFlags = hideFlags;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Only the constructor runs here, whereas Unity's CreateInstance also calls Awake and
            // OnEnable on the new object.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live().OfType<T>().ToArray();
        }
    }
}
