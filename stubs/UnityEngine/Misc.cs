// Stand-in for the small rest of Unity the mod touches (Animator, AnimationCurve, ParticleSystemForceField,
// UnityEngine.UI Image and InputField, TextMeshPro's text and input field, EventSystem): written from
// how the mod calls them.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_keys;

        public AnimationCurve() : this(new Keyframe[0]) { }

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get { return (Keyframe[])m_keys.Clone(); }
            set { m_keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        }

        // Straight lines between the keys, held flat before the first and after the last.
        public float Evaluate(float time)
        {
            if (m_keys.Length == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            for (int i = 1; i < m_keys.Length; i++)
            {
                Keyframe a = m_keys[i - 1], b = m_keys[i];
                if (time > b.time) continue;
                float span = b.time - a.time;
                return span <= 0f ? b.value : Mathf.LerpUnclamped(a.value, b.value, (time - a.time) / span);
            }
            return m_keys[m_keys.Length - 1].value;
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        [SerializeField] private float m_endRange = 1f;

        public float endRange { get { return m_endRange; } set { m_endRange = value; } }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        [SerializeField] private Color m_color = Color.white;

        public Color color { get { return m_color; } set { m_color = value; } }
    }

    public class InputField : Behaviour
    {
        // Set by the host while the player types in the field.
        public bool isFocused { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        private GameObject m_selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_selected;

        public void SetSelectedGameObject(GameObject selected) { m_selected = selected; }

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        [SerializeField] protected string m_text = "";

        public string text { get { return m_text; } set { m_text = value; } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Behaviour
    {
        // Set by the host while the player types in the field.
        public bool isFocused { get; set; }
    }
}
