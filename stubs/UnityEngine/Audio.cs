// Stand-in for Unity's audio (UnityEngine.AudioSource, AudioClip, UnityEngine.Audio.AudioMixerGroup):
// written from how the mod calls it. There is no sound device: each play is recorded in AudioLog.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    // The record of every play, for the host and the tests (not a Unity API).
    public static class AudioLog
    {
        public sealed class Play
        {
            public string Clip;
            public float Volume;
            public float Pitch;
            public string Group;
        }

        public static readonly List<Play> Plays = new List<Play>();
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_clip;
        [SerializeField] private float m_volume = 1f;
        [SerializeField] private float m_pitch = 1f;
        [SerializeField] private bool m_loop;
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private float m_spatialBlend;
        [SerializeField] private AudioRolloffMode m_rolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] private float m_minDistance = 1f;
        [SerializeField] private float m_maxDistance = 500f;
        [SerializeField] private float m_dopplerLevel = 1f;
        [SerializeField] private AudioMixerGroup m_outputAudioMixerGroup;

        public AudioClip clip { get { return m_clip; } set { m_clip = value; } }
        public float pitch { get { return m_pitch; } set { m_pitch = value; } }
        public bool loop { get { return m_loop; } set { m_loop = value; } }
        public bool playOnAwake { get { return m_playOnAwake; } set { m_playOnAwake = value; } }
        public float spatialBlend { get { return m_spatialBlend; } set { m_spatialBlend = Mathf.Clamp01(value); } }
        public AudioRolloffMode rolloffMode { get { return m_rolloffMode; } set { m_rolloffMode = value; } }
        public float minDistance { get { return m_minDistance; } set { m_minDistance = value; } }
        public float maxDistance { get { return m_maxDistance; } set { m_maxDistance = value; } }
        public float dopplerLevel { get { return m_dopplerLevel; } set { m_dopplerLevel = value; } }
        public AudioMixerGroup outputAudioMixerGroup { get { return m_outputAudioMixerGroup; } set { m_outputAudioMixerGroup = value; } }

        internal override void Wake()
        {
            if (m_awake) return;
            base.Wake();
            if (m_playOnAwake && m_clip != null && isActiveAndEnabled) Play();
        }

        public void Play()
        {
            if (m_clip == null || !Playable()) return;
            Record(m_clip, m_volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (Playable()) Record(clip, m_volume * volumeScale);
        }

        private bool Playable()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        private void Record(AudioClip clip, float volume)
        {
            AudioLog.Plays.Add(new AudioLog.Play
            {
                Clip = clip.name,
                Volume = volume,
                Pitch = m_pitch,
                Group = m_outputAudioMixerGroup != null ? m_outputAudioMixerGroup.name : null
            });
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] m_data = new float[0];
        private int m_channels = 1;
        private int m_frequency = 44100;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            var clip = new AudioClip { m_data = new float[lengthSamples * channels], m_channels = channels, m_frequency = frequency };
            clip.name = name;
            return clip;
        }

        // Samples are interleaved; offsetSamples counts frames of all channels.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * m_channels;
            if (data == null || start < 0 || start > m_data.Length) return false;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }

        internal override Object CloneAsset()
        {
            var copy = new AudioClip { m_data = (float[])m_data.Clone(), m_channels = m_channels, m_frequency = m_frequency };
            copy.hideFlags = hideFlags;
            return copy;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        /// <summary>
        /// Unity gives AudioMixerGroup no public constructor, and its groups come from an
        /// AudioMixer asset.
        /// </summary>
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
