// Stand-in for the Unity engine (no registry serves it): audio clips and sources keep their state; no sound
// is output. The last clip each source was asked to play is kept for the runner to show.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
        /// <summary>
        /// SetData and GetData only return true here; unlike Unity, no samples are stored in the
        /// clip or copied into the array.
        /// </summary>
        public bool SetData(float[] data, int offset) => true;
        public bool GetData(float[] data, int offset) => true;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>The last clip asked to play anywhere, for the runner to show.</summary>
        public static string LastPlayed { get; private set; }
        float m_StartedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        public bool isPlaying => clip != null && m_StartedAt >= 0 && (loop || Time.unscaledTime - m_StartedAt < clip.length);
        public void Play() { m_StartedAt = Time.unscaledTime; Note(clip); }
        public void Stop() { m_StartedAt = -1f; }
        /// <summary>
        /// Pause here forgets the position just as Stop does, so UnPause starts timing afresh;
        /// Unity resumes from where playback paused.
        /// </summary>
        public void Pause() { m_StartedAt = -1f; }
        public void UnPause() { m_StartedAt = Time.unscaledTime; }
        public void PlayOneShot(AudioClip c) => Note(c);
        public void PlayOneShot(AudioClip c, float volumeScale) => Note(c);
        public static void PlayClipAtPoint(AudioClip c, Vector3 p) => Note(c);
        static void Note(AudioClip c) { if (c != null) LastPlayed = c.name; }
    }
}
