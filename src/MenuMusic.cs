/*
 * Fades an AudioSource up or down each frame, depending on whether the pause menu's open state
 * differs from whileMenuClosed, and steps the fade in unscaled time. The fade level is squared and
 * scaled by the music settings to set the volume. While audible and silent, the source first
 * resumes a paused clip, then starts playback the first time. After that, once a clip ends, it
 * waits a random gap and moves to the next track. At zero level a playing source is paused rather
 * than stopped.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Music that plays while the pause menu is open (or closed), fading in and out in unscaled time so it
    /// keeps working while the game is paused, and optionally running through a playlist.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class MenuMusic : MonoBehaviour
    {
        public AudioClip clip;
        [Tooltip("Loudness at full music volume. The track is mastered loud, so this keeps it from drowning everything out.")]
        [Range(0f, 1f)] public float volume = 0.6f;

        [Tooltip("Seconds to fade in when the menu opens.")]
        public float fadeIn = 1.5f;
        [Tooltip("Seconds to fade out when the menu closes.")]
        public float fadeOut = 0.8f;

        [Tooltip("Play while the pause menu is closed instead of while it's open.")]
        public bool whileMenuClosed;

        [Tooltip("More tracks to play in turn after the first one. Empty loops the first one.")]
        public AudioClip[] playlist = new AudioClip[0];
        [Tooltip("Seconds of silence between playlist tracks, picked at random between x and y.")]
        public Vector2 gap = Vector2.zero;

        AudioSource m_Source;
        float m_Level;
        int m_Track;
        float m_Silence = -1f;
        bool m_Started, m_Paused;

        void Awake()
        {
            m_Source = GetComponent<AudioSource>();

            m_Source.clip = clip;
            // Looping only without a playlist; otherwise the clip ends, isPlaying goes false and
            // Update runs the gap-and-next-track path.
            m_Source.loop = playlist.Length == 0;
            m_Source.playOnAwake = false;
            m_Source.spatialBlend = 0f;
            m_Source.ignoreListenerVolume = true;
            m_Source.volume = 0f;
        }

        void Update()
        {
            if (clip == null)
                return;

            var target = PauseMenu.IsOpen != whileMenuClosed ? 1f : 0f;
            var time = target > m_Level ? fadeIn : fadeOut;
            // A non-positive fade time jumps straight to the target; fadeIn 1.5 with a 0.02 s
            // frame moves about 0.0133 per frame.
            m_Level = Mathf.MoveTowards(m_Level, target, time > 0f ? Time.unscaledDeltaTime / time : 1f);

            // Squaring the level makes the start of a fade quieter: a level of 0.5 gives a quarter
            // of the volume.
            m_Source.volume = m_Level * m_Level * volume * GameSettings.MusicVolume / GameSettings.MaxVolume;

            if (m_Level > 0f)
            {
                // While global audio is paused, nothing is started or advanced.
                if (m_Source.isPlaying || AudioListener.pause)
                    return;

                if (m_Paused)
                {
                    m_Source.UnPause();
                    m_Paused = false;
                    return;
                }

                if (m_Started)
                {
                    // -1 marks that no gap has been picked yet for this clip ending, so one random
                    // gap is drawn per track end.
                    if (m_Silence < 0f)
                        m_Silence = playlist.Length != 0 ? Random.Range(gap.x, gap.y) : 0f;

                    m_Silence -= Time.unscaledDeltaTime;

                    if (m_Silence > 0f)
                        return;

                    m_Silence = -1f;
                    NextTrack();
                }

                m_Source.Play();
                m_Started = true;
            }
            else if (m_Source.isPlaying)
            {
                m_Source.Pause();
                m_Paused = true;
            }
        }

        void NextTrack()
        {
            if (playlist.Length == 0)
                return;

            // Slot 0 is the first clip and slots 1..n are playlist entries, so with two entries
            // the order is 0, 1, 2, 0; a null entry falls back to the first clip.
            m_Track = (m_Track + 1) % (playlist.Length + 1);
            var next = m_Track == 0 ? clip : playlist[m_Track - 1];
            m_Source.clip = next != null ? next : clip;
        }
    }
}
