/*
 * Plays a looping track whose volume follows how close the nearest active Hunter is. Start begins
 * HufsaSoundBank loading, then loads the mp3 beside the plugin assembly with UnityWebRequest and
 * creates a silent, looping 2D AudioSource. Update does nothing until that source exists. Each
 * frame it routes the source to the music or ambient mixer, eases the volume toward a proximity
 * target, starts or stops playback around silence, and eases the static GameMusicFactor.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace Hufsa
{
    /// <summary>
    /// A looping track that fades in with proximity to the nearest moving Hunter, played
    /// through the music or ambient mixer, and optionally pushing the game's own music down.
    /// </summary>
    internal class HufsaAudio : MonoBehaviour
    {
        private const string FileName = "hufsa_loop.mp3";
        private AudioSource source;
        private float volume;

        /// <summary>Scale for the game's own music: 1 normally, lower while the loop is playing.</summary>
        internal static float GameMusicFactor = 1f;

        private IEnumerator Start()
        {
            StartCoroutine(HufsaSoundBank.Load());
            string dir = Path.GetDirectoryName(typeof(HufsaAudio).Assembly.Location);
            string path = Path.Combine(dir ?? "", FileName);
            if (!File.Exists(path))
            {
                HufsaPlugin.Log.LogWarning("No Hufsa audio at " + path);
                yield break;
            }
            // The local path becomes a file URI, so UnityWebRequest can read it.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    HufsaPlugin.Log.LogError("Failed to load Hufsa audio: " + req.error);
                    yield break;
                }
                // The source is added only after a successful load, so a missing or failed file
                // leaves Update idle.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = "HufsaLoop";
                source = gameObject.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 0f; // plain 2D playback; mixer group supplies the rest
                source.volume = 0f;
            }
        }

        private void Update()
        {
            if (!source) return;

            // Routing as music needs both the option and a MusicMan; otherwise the ambient mixer
            // is used if one exists.
            bool playAsMusic = HufsaConfig.PlayAsMusic.Value && MusicMan.instance;
            AudioMixerGroup group = playAsMusic ? MusicMan.instance.m_musicMixer
                : (AudioMan.instance ? AudioMan.instance.m_ambientMixer : null);
            if (group && source.outputAudioMixerGroup != group) source.outputAudioMixerGroup = group;

            // Proximity target.
            float target = 0f;
            Player player = Player.m_localPlayer;
            if (player && !player.IsDead())
            {
                float range = HufsaConfig.AudioRange.Value;
                foreach (HufsaEntity h in HufsaEntity.Instances)
                {
                    // Only a Hunter that has started moving counts.
                    if (h.IsHunter && !h.Vanishing && h.HasMoved)
                    {
                        float dist = Vector3.Distance(h.transform.position, player.transform.position);
                        // The closest qualifying Hunter sets the level. At 10 m with a range of 40
                        // this gives 0.75, and anything beyond range clamps to 0.
                        target = Mathf.Max(target, Mathf.Clamp01(1f - dist / range));
                    }
                }
            }
            // Power 0.6 lifts quiet levels: a target of 0.25 gives about 0.435 of AudioVolume.
            float want = HufsaConfig.AudioVolume.Value * Mathf.Pow(target, 0.6f);
            // Fades out more slowly than it fades in.
            float fadeTime = want > volume ? 2f : 3f;
            // Volume rises by up to 0.5 per second and falls by about 0.33 per second.
            volume = Mathf.MoveTowards(volume, want, Time.deltaTime / fadeTime);
            // When routed as music, the loop also follows the game's master music volume.
            source.volume = volume * (playAsMusic ? MusicMan.m_masterMusicVolume : 1f);

            // The loop's level as a fraction of its configured maximum, or zero when that maximum
            // is zero.
            float loopFraction = HufsaConfig.AudioVolume.Value > 0f ? volume / HufsaConfig.AudioVolume.Value : 0f;
            // Game music reaches zero once the loop passes a third of its maximum; at a fraction
            // of 0.2 it sits at 0.4.
            float gameTarget = playAsMusic && HufsaConfig.OverrideGameMusic.Value
                ? 1f - Mathf.Clamp01(loopFraction * 3f) : 1f;
            if (volume <= 0.001f) gameTarget = 1f; // out of range: the game's own music comes back
            GameMusicFactor = Mathf.MoveTowards(GameMusicFactor, gameTarget, Time.deltaTime / 2f);

            // Play and Stop share the 0.001 threshold, so after falling silent the loop restarts
            // from its beginning.
            if (volume > 0.001f && !source.isPlaying) source.Play();
            else if (volume <= 0.001f && source.isPlaying) source.Stop();
        }
    }
}
