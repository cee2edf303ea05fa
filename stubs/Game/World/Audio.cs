// Stand-in for the game's sound managers: AudioMan (the master mixer with its Music, Ambient and
// SFX groups) and MusicMan (one music source whose volume each frame is the current music's
// volume, faded in and out, times the master music volume; nothing in this world starts combat music).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    private static AudioMan s_instance;
    public static AudioMan instance => s_instance;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_musicMixer;
    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_sfxMixer;

    private void Awake()
    {
        s_instance = this;
        if (!m_masterMixer)
        {
            m_masterMixer = new AudioMixer("MasterMixer");
            m_musicMixer = m_masterMixer.AddGroup("Music");
            m_ambientMixer = m_masterMixer.AddGroup("Ambient");
            m_sfxMixer = m_masterMixer.AddGroup("SFX");
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public class MusicMan : MonoBehaviour
{
    private static MusicMan s_instance;
    public static MusicMan instance => s_instance;

    // the player's music volume setting
    public static float m_masterMusicVolume = 1f;

    public AudioSource m_musicSource;
    public AudioMixerGroup m_musicMixer;
    // the playing music's own volume and how fast it fades to a new one
    public float m_musicVolume = 0.6f;
    public float m_fadeTime = 3f;

    private float m_currentVolume;
    // nothing in this world starts combat music
    private bool m_inCombat;

    private void Awake()
    {
        s_instance = this;
        if (!m_musicSource) m_musicSource = GetComponent<AudioSource>();
        if (!m_musicMixer && AudioMan.instance) m_musicMixer = AudioMan.instance.m_musicMixer;
        if (m_musicSource)
        {
            m_musicSource.outputAudioMixerGroup = m_musicMixer;
            m_musicSource.loop = true;
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        UpdateMusic(Time.deltaTime);
    }

    public bool InCombat() => m_inCombat;

    // Starts a music clip (null keeps the source's clip) at its own volume.
    public void Play(AudioClip clip, float volume)
    {
        if (!m_musicSource) return;
        if (clip) m_musicSource.clip = clip;
        m_musicVolume = volume;
        if (m_musicSource.clip && !m_musicSource.isPlaying) m_musicSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMusic(float dt)
    {
        if (!m_musicSource) return;
        m_currentVolume = Mathf.MoveTowards(m_currentVolume, m_musicVolume, dt / Mathf.Max(0.01f, m_fadeTime));
        m_musicSource.volume = m_currentVolume * m_masterMusicVolume;
    }
}

internal static class AudioSetup
{
    internal static void Build()
    {
        new GameObject("_AudioMan").AddComponent<AudioMan>();
        GameObject music = new GameObject("_Music");
        music.SetActive(false);
        music.AddComponent<AudioSource>();
        MusicMan man = music.AddComponent<MusicMan>();
        music.SetActive(true);
        // the world's own music: a quiet looping track (no sound file of the game is here)
        man.Play(AudioClip.Create("Music_Meadows", 8000 * 30, 1, 8000, false), 0.6f);
    }
}
