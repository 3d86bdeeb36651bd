// Stand-in for Unity's rendering components and materials (UnityEngine.Shader, Material, Renderer and its
// kinds, MeshFilter, Camera, UnityEngine.Rendering.ShaderPropertyType): written from how the mod and the
// game's stand-in call them. Nothing is drawn; materials hold real property values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    /// <summary>
    /// Holds only None and RealtimeEmissive, while Unity's enum also has BakedEmissive, AnyEmissive
    /// and EmissiveIsBlack.
    /// </summary>
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private (string name, ShaderPropertyType type)[] m_properties;
        internal readonly Dictionary<string, Color> ColorDefaults = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> FloatDefaults = new Dictionary<string, float>();

        static Shader()
        {
            // Register starts every Color property white, so a new Standard material's
            // _EmissionColor is white here, while Unity's Standard shader starts it black.
            Register("Standard",
                ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
                ("_EmissionColor", ShaderPropertyType.Color));
            Find("Standard").FloatDefaults["_Glossiness"] = 0.5f;
            Register("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
        }

        private Shader() { }

        // Not in Unity: how the game's stand-in defines the shaders its world uses. New materials start
        // with white colours, zero floats and vectors and no textures; registering a name again
        // redefines that shader.
        public static Shader Register(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                s_shaders[name] = shader;
            }
            shader.m_properties = properties.ToArray();
            shader.ColorDefaults.Clear();
            shader.FloatDefaults.Clear();
            foreach (var p in properties)
            {
                if (p.type == ShaderPropertyType.Color) shader.ColorDefaults[p.name] = Color.white;
                else if (p.type == ShaderPropertyType.Vector) shader.ColorDefaults[p.name] = Color.clear;
                else if (p.type != ShaderPropertyType.Texture) shader.FloatDefaults[p.name] = 0f;
            }
            return shader;
        }

        public static Shader Find(string name)
        {
            return s_shaders.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        }

        public int GetPropertyCount() { return m_properties.Length; }
        public string GetPropertyName(int propertyIndex) { return m_properties[propertyIndex].name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return m_properties[propertyIndex].type; }

        internal bool Has(string property) { return m_properties.Any(p => p.name == property); }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            m_shader = shader;
            Defaults(shader, null);
        }

        // A full copy: shader, name, property values, keywords, texture scale and offset.
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            name = source.name;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        // A changed shader keeps the values of the properties it shares with the old one.
        public Shader shader
        {
            get { return m_shader; }
            set
            {
                if (value == null) return;
                m_shader = value;
                Defaults(value, this);
            }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; } = Vector2.zero;

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return m_shader != null && m_shader.Has(name); }

        public Color GetColor(string name) { return m_colors.TryGetValue(name, out Color c) ? c : Color.clear; }
        public void SetColor(string name, Color value) { m_colors[name] = value; }
        public float GetFloat(string name) { return m_floats.TryGetValue(name, out float f) ? f : 0f; }
        public void SetFloat(string name, float value) { m_floats[name] = value; }
        public Texture GetTexture(string name) { return m_textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture value) { m_textures[name] = value; }

        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }

        // The shader's properties with their defaults, keeping what `keep` already holds for them.
        private void Defaults(Shader s, Material keep)
        {
            var colors = s.ColorDefaults.ToDictionary(kv => kv.Key, kv => keep != null && keep.m_colors.TryGetValue(kv.Key, out Color c) ? c : kv.Value);
            var floats = s.FloatDefaults.ToDictionary(kv => kv.Key, kv => keep != null && keep.m_floats.TryGetValue(kv.Key, out float f) ? f : kv.Value);
            var textures = new Dictionary<string, Texture>();
            for (int i = 0; i < s.GetPropertyCount(); i++)
            {
                string p = s.GetPropertyName(i);
                if (s.GetPropertyType(i) == ShaderPropertyType.Texture) textures[p] = keep?.GetTexture(p);
            }
            m_colors.Clear();
            m_floats.Clear();
            m_textures.Clear();
            foreach (var kv in colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in textures) m_textures[kv.Key] = kv.Value;
        }

        internal override Object CloneAsset() { return new Material(this) { hideFlags = hideFlags }; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_enabled = true;
        [SerializeField] private Material[] m_materials = new Material[0];
        // The materials this renderer instanced for itself (renderer.material), which it hands out as they are.
        private readonly HashSet<Material> m_instances = new HashSet<Material>(ReferenceEqualityComparer.Instance);

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        // Like Unity, the getter hands out a copy of the array and the setter keeps a copy of it.
        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        }

        // The first read replaces the shared material with this renderer's own copy; later reads return it.
        public Material material => m_materials.Length > 0 ? Instance(0) : null;

        private Material Instance(int slot)
        {
            Material shared = m_materials[slot];
            if (shared == null || m_instances.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            m_instances.Add(copy);
            m_materials[slot] = copy;
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_mesh;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }

        // The pose is the bind pose here, so the bake is the shared mesh's data (readable or not).
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_mesh == null) return;
            mesh.CopyFrom(m_mesh);
            mesh.boneWeights = new BoneWeight[0];
            mesh.bindposes = new Matrix4x4[0];
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Color m_startColor = Color.white;
        [SerializeField] private Color m_endColor = Color.white;
        [SerializeField] private float m_widthMultiplier = 1f;
        [SerializeField] private Vector3[] m_positions = new Vector3[0];

        public Color startColor { get { return m_startColor; } set { m_startColor = value; } }
        public Color endColor { get { return m_endColor; } set { m_endColor = value; } }
        public float widthMultiplier { get { return m_widthMultiplier; } set { m_widthMultiplier = value; } }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
    }

    /// <summary>
    /// Camera.main here takes the first enabled camera without checking the MainCamera tag, which
    /// Unity's Camera.main requires.
    /// </summary>
    public class Camera : Behaviour
    {
        [SerializeField] private float m_fieldOfView = 60f;

        // The first enabled camera on an active object.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        // A perspective projection onto Screen.width x Screen.height pixels, y up from the bottom;
        // z is the distance along the camera's forward (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float w = Screen.width, h = Screen.height;
            float tan = Mathf.Tan(m_fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = v.x / (v.z * tan * (w / h));
            float y = v.y / (v.z * tan);
            return new Vector3((x + 1f) * 0.5f * w, (y + 1f) * 0.5f * h, v.z);
        }
    }
}
