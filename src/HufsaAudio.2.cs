using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Hufsa
{
    /// <summary>
    /// Loads a looping track from the plugin folder and plays it on a non-positional AudioSource
    /// attached to this object, its volume scaled by how close the nearest hunter is.
    /// </summary>
    internal class HufsaAudio : MonoBehaviour
    {
        private const string FileName = "hufsa_loop.mp3";

        private AudioSource source;
        private float volume;

        private IEnumerator Start()
        {
            StartCoroutine(HufsaSoundBank.Load());
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(HufsaAudio).Assembly.Location) ?? "", FileName);
            if (!File.Exists(path))
            {
                HufsaPlugin.Log.LogWarning("No Hufsa audio at " + path);
                yield break;
            }
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    HufsaPlugin.Log.LogError("Failed to load Hufsa audio: " + req.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = "HufsaLoop";
                source = gameObject.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 0f;   // her presence is everywhere in her range, not directional
                source.volume = 0f;
            }
        }

        private void Update()
        {
            if (!source) return;

            // Land her music in the game's own ambient mixer group once it exists, so it sits
            // alongside the world instead of over it.
            if (!source.outputAudioMixerGroup && AudioMan.instance)
                source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;

            // Two loud hunters should not be twice as loud as one, so the loudest in range decides.
            float closeness = 0f;
            Player player = Player.m_localPlayer;
            if (player && !player.IsDead())
            {
                float range = HufsaConfig.AudioRange.Value;
                foreach (var hufsa in HufsaEntity.Instances)
                {
                    if (!hufsa.IsHunter || hufsa.Vanishing) continue;
                    float d = Vector3.Distance(hufsa.transform.position, player.transform.position);
                    closeness = Mathf.Max(closeness, Mathf.Clamp01(1f - d / range));
                }
            }

            float target = HufsaConfig.AudioVolume.Value * Mathf.Pow(closeness, 0.6f);

            // Faster up when she is coming, slower down when she goes, so nothing pops either way.
            float fadeTime = target > volume ? 2f : 3f;
            volume = Mathf.MoveTowards(volume, target, Time.deltaTime / fadeTime);
            source.volume = volume;
            if (volume > 0.001f && !source.isPlaying) source.Play();
            else if (volume <= 0.001f && source.isPlaying) source.Stop();
        }
    }
}
