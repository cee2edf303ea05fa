using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace Hufsa
{
    // Sound files live in ONE flat folder next to Hufsa.dll: <Hufsa.dll's folder>/sounds/.
    // The file NAME picks what a sound is. These are the names for Hufsa:
    //
    //   hufsa_voice1.wav ... voice5.wav     Hufsa's peculiar creepy talking (the key sound)
    //   hufsa_step1.wav     ... step4.wav   slow heavy steps
    //   hufsa_creak1.wav    ... creak3.wav  stretched creaking while moving
    //   hufsa_breath1.wav   ... breath3.wav sounds from a hunting Watcher behind you
    //   hufsa_despawn1.wav  ... despawn5.wav the wispy noise when the Watcher vanishes
    //   hufsa_drone1.wav    ...             the low drone while you stare
    //   hufsa_breathloop1.wav ...           the breathing loop as it winds up
    //   hufsa_sting1.wav    ...             the sting when it turns into a Hunter
    //
    // Use WAV, OGG or MP3.
    // Every group also accepts the groke_* style names.
    // Sound rides the game's SFX volume setting. Missing groups are simply silent.
    internal static class HufsaSoundBank
    {
        public static readonly List<AudioClip> Voice = new List<AudioClip>();
        public static readonly List<AudioClip> Steps = new List<AudioClip>();
        public static readonly List<AudioClip> Creaks = new List<AudioClip>();
        public static readonly List<AudioClip> Breaths = new List<AudioClip>();
        public static readonly List<AudioClip> Despawns = new List<AudioClip>();
        public static readonly List<AudioClip> Drones = new List<AudioClip>();
        public static readonly List<AudioClip> BreathLoops = new List<AudioClip>();
        public static readonly List<AudioClip> Stings = new List<AudioClip>();

        // Where to put sound files: <Hufsa.dll's folder>/sounds
        public static string Folder
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(AssemblyLocation) ?? "", Soundsfolder);
            }
        }

        private static AudioMixerGroup sfx;
        // The game's SFX mixer group. Falls back to the ambience group.
        public static AudioMixerGroup SfxGroup
        {
            get
            {
                if (!sfx && AudioMan.instance)
                {
                    AudioMixer master = AudioMan.instance.m_masterMixer;
                    AudioMixerGroup[] found = master ? master.FindMatchingGroups("SFX") : null;
                    sfx = (found != null && found.Length > 0) ? found[0] : AudioMan.instance.m_ambientMixer;
                }
                return sfx;
            }
        }

        public static IEnumerator Load()
        {
            if (!Directory.Exists(Folder))
            {
                HufsaPlugin.Log.LogInfo("No Hufsa sounds folder at " + Folder);
                yield break;
            }

            foreach (string file in Directory.GetFiles(Folder))
            {
                string name = Path.GetFileName(file).ToLowerInvariant();
                string stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant().Trim();
                // accept "groke_..." and "hufsa_..." naming - strip the prefix so "groke_voice1" is still a voice
                if (stem.StartsWith("hufsa") || stem.StartsWith("groke"))
                    stem = stem.Substring(5).TrimStart(' ', '_', '-');
                List<AudioClip> group = stem.StartsWith("voice") ? Voice :
                                        stem.StartsWith("step") ? Steps :
                                        stem.StartsWith("creak") ? Creaks :
                                        stem.StartsWith("breathloop") ? BreathLoops :
                                        stem.StartsWith("breath") ? Breaths :
                                        stem.StartsWith("despawn") ? Despawns :
                                        stem.StartsWith("drone") ? Drones :
                                        stem.StartsWith("sting") ? Stings : null;
                AudioType type = AudioTypeFor(name);
                if (group == null || type == UnityEngine.AudioType.UNKNOWN)
                    continue;

                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        HufsaPlugin.Log.LogWarning("Could not load sound " + name + ": " + req.error);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    clip.name = Path.GetFileNameWithoutExtension(file);
                    group.Add(clip);
                }
            }
            HufsaPlugin.Log.LogInfo("Hufsa sounds: " + Voice.Count + " voice, " + Steps.Count + " step, " + Creaks.Count + " creak, "
                + Breaths.Count + " breath, " + Despawns.Count + " despawn, " + Drones.Count + " drone, "
                + BreathLoops.Count + " breathloop, " + Stings.Count + " sting");
        }

        private static AudioType AudioTypeFor(string name)
        {
            if (name.EndsWith(".ogg")) return UnityEngine.AudioType.OGGVORBIS;
            if (name.EndsWith(".wav")) return UnityEngine.AudioType.WAV;
            if (name.EndsWith(".mp3")) return UnityEngine.AudioType.MPEG;
            return UnityEngine.AudioType.UNKNOWN;
        }

        public static AudioClip Pick(List<AudioClip> group)
        {
            return group.Count == 0 ? null : group[UnityEngine.Random.Range(0, group.Count)];
        }

        // Play a sound at a world position, volume 0..1 scaled.
        public static void PlayFrom(Vector3 hufsaPos, AudioClip clip, float volume, float pitch = 1f)
        {
            if (!clip || volume <= 0f || !HufsaConfig.SoundsEnabled.Value)
                return;
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : (Camera.main ? Camera.main.transform : null);
            if (!cam) return;

            // Clamp the emitter to 6m out so it is heard from a consistent distance no matter how far the source is
            Vector3 toHufsa = hufsaPos - cam.position;
            float toDist = toHufsa.magnitude;
            Vector3 emitterPos = cam.position + (toDist > MaxHearDistance ? toHufsa / toDist * MaxHearDistance : toHufsa);
            GameObject go = new GameObject("HufsaSound");
            go.transform.position = emitterPos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;                              // 3D
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 10f;
            src.maxDistance = 40f;
            src.dopplerLevel = 0f;
            src.pitch = pitch;
            if (SfxGroup) src.outputAudioMixerGroup = SfxGroup;
            src.PlayOneShot(clip, volume);
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(pitch, 0.1f) + 0.3f);
        }

        // The despawn wisp - plays at the Watcher's position if the local player is within its vanish distance.
        public static void PlayDespawn(Vector3 pos)
        {
            Player p = Player.m_localPlayer;
            if (!p)
                return;
            float trigger = HufsaEntity.WatcherVanishDistanceAt(pos);
            float d = Vector3.Distance(p.transform.position, pos);
            if (d > trigger)
                return;
            float closeness = 1f - d / trigger;   // closer = louder by up to 40%
            PlayFrom(pos, Pick(Despawns), HufsaConfig.DespawnVolume.Value * (1f + 0.4f * closeness), UnityEngine.Random.Range(0.95f, 1.03f));
        }

        private const float MaxHearDistance = 6f;
        private const string Soundsfolder = "sounds";
        private static string AssemblyLocation
        {
            get { return typeof(HufsaSoundBank).Assembly.Location; }
        }
    }

    internal class HufsaSounds : MonoBehaviour
    {
        // The voice comes more often the nearer you are.
        private const float VoiceRange = 70f;
        private HufsaEntity entity;
        private AudioSource move;
        private float stepTimer, creakTimer, voiceTimer;
        private bool greeted;

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            move = MakeSource(45f);
            creakTimer = UnityEngine.Random.Range(4f, 10f);
            voiceTimer = UnityEngine.Random.Range(14f, 30f);
        }

        private AudioSource MakeSource(float maxDistance)
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 4f;
            s.maxDistance = maxDistance;
            s.dopplerLevel = 0f;
            return s;
        }

        private void Update()
        {
            if (!HufsaConfig.SoundsEnabled.Value || entity.Vanishing) return;
            AudioMixerGroup group = HufsaSoundBank.SfxGroup;
            if (group && !move.outputAudioMixerGroup) move.outputAudioMixerGroup = group;

            float dt = Time.deltaTime;
            Player p = Player.m_localPlayer;
            float dist = p ? Vector3.Distance(p.transform.position, transform.position) : float.MaxValue;

            // Steps and creaks only while it is actually gliding
            float speed = entity.GlideSpeed;
            if (speed > 0.3f)
            {
                stepTimer -= dt;
                if (stepTimer <= 0f)
                {
                    Play(move, HufsaSoundBank.Pick(HufsaSoundBank.Steps), HufsaConfig.MoveVolume.Value * 1.4f, 0.85f, 1.0f);
                    stepTimer = Mathf.Clamp(1.6f / speed, 0.35f, 1.20f);
                }
                creakTimer -= dt;
                if (creakTimer <= 0f)
                {
                    Play(move, HufsaSoundBank.Pick(HufsaSoundBank.Creaks), HufsaConfig.MoveVolume.Value, 0.8f, 1.05f);
                    creakTimer = UnityEngine.Random.Range(7f, 16f);
                }
            }

            // The voice - frequency tied to how close you are. It speaks up soon after it appears.
            if (!greeted) { greeted = true; voiceTimer = 1.5f; }
            voiceTimer -= dt;
            if (voiceTimer > 0f) return;
            HufsaSoundBank.PlayFrom(transform.position, HufsaSoundBank.Pick(HufsaSoundBank.Voice),
                HufsaConfig.VoiceVolume.Value * 1.4f, UnityEngine.Random.Range(0.92f, 1.02f));
            float closeness = Mathf.Clamp01(1f - dist / VoiceRange);
            voiceTimer = UnityEngine.Random.Range(14f, 30f) / (1f + 2f * closeness);
        }

        private static void Play(AudioSource s, AudioClip clip, float volume, float pitchMin, float pitchMax)
        {
            if (!clip || volume <= 0f) return;
            s.pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
            s.PlayOneShot(clip, volume);
        }
    }

    // Plays on the Watcher: breaths while it is stalking, from behind your shoulder.
    internal class WatcherSounds : MonoBehaviour
    {
        private const float BehindAngle = 110f;   // beyond this off your camera facing it counts as behind
        private HufsaEntity entity;
        private float breathTimer;
        private bool announced;

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            breathTimer = UnityEngine.Random.Range(0.4f, 1.2f);
        }

        // More sightings means it is closer to hunting: breaths get quicker
        private static float NextBreath()
        {
            int seen = HufsaDread.Instance ? HufsaDread.Instance.Count : 0;
            float closeness = Mathf.Clamp01(seen / (float)Mathf.Max(1, HufsaDread.FamiliarityCap));
            return UnityEngine.Random.Range(9f, 18f) / (1f + 2f * closeness);
        }

        private void Update()
        {
            if (!HufsaConfig.SoundsEnabled.Value || !entity || entity.Vanishing) return;
            Player p = Player.m_localPlayer;
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (!p || p.IsDead() || !cam) return;

            Vector3 camForward = cam.forward;
            Vector3 toWatcher = transform.position - cam.position;
            camForward.y = 0f;
            toWatcher.y = 0f;
            bool behindYou = toWatcher.sqrMagnitude > 1f && Vector3.Angle(camForward, toWatcher) > BehindAngle;

            if (!announced)
            {
                // First thing you hear: a breath shortly after it appears, wherever you are looking
                breathTimer -= Time.deltaTime;
                if (breathTimer > 0f) return;
                announced = true;
                HufsaSoundBank.PlayFrom(transform.position, HufsaSoundBank.Pick(HufsaSoundBank.Breaths),
                    HufsaConfig.BreathVolume.Value, UnityEngine.Random.Range(0.94f, 1.04f));
                breathTimer = NextBreath();
                return;
            }

            // While it stalks, its breath plays behind you; it holds off while you are watching it
            if (!behindYou)
            {
                breathTimer = Mathf.Max(breathTimer, UnityEngine.Random.Range(2f, 4f));
                return;
            }
            breathTimer -= Time.deltaTime;
            if (breathTimer > 0f) return;
            HufsaSoundBank.PlayFrom(transform.position, HufsaSoundBank.Pick(HufsaSoundBank.Breaths),
                HufsaConfig.BreathVolume.Value, UnityEngine.Random.Range(0.94f, 1.04f));
            breathTimer = NextBreath();
        }
    }
}
