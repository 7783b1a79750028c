/*
 * Plays optional voice lines for the locally controlled, authoritative player body. Load reads
 * 16-bit mono WAV clips into a static dictionary shared by all instances. Update drives the
 * arrival, hurt and search cues from timers and health, and kills reported through the server
 * death event drive taunts. Playback goes through a DALVEVIKVoiceOutput that is created on first
 * use, and certain playback errors turn voice off for that component.
 */
using BepInEx.Logging;
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    // Optional voice lines; the game's master and effect volume settings scale playback.
    public sealed class DALVEVIKVoice : MonoBehaviour {
        /// <summary>
        /// Keyed by cue name. A missing or rejected file leaves no entry, and Play then returns
        /// false for that cue.
        /// </summary>
        private static readonly Dictionary<string, short[]> clips = new(StringComparer.Ordinal);
        /// <summary>
        /// Static, so the arrival line plays once per run for any body this class handles.
        /// </summary>
        private static RoR2.Run greetedRun;
        private RoR2.CharacterBody body;
        private DALVEVIKVoiceOutput output;
        /// <summary>
        /// searchDue stays infinite until the arrival line plays, so search can never come first.
        /// </summary>
        private float arrivalDue, nextTaunt, searchDue = float.PositiveInfinity, nextHurt;
        private bool hurt, paused, unavailable;

        internal static void Load(string pluginDirectory) {
            string directory = System.IO.Path.Combine(pluginDirectory, "DALVEVIKAssets", "Voice");
            foreach (string cue in new[] { "arrival", "taunt", "search", "hurt" }) {
                string path = System.IO.Path.Combine(directory, cue + ".wav");
                if (!System.IO.File.Exists(path)) continue;
                try { clips[cue] = ReadPcm(path); }
                catch (System.IO.IOException error) { Log.Warning("DALVEVIK voice " + cue + ": " + error.Message); }
            }
            Log.Info($"DALVEVIK voice loaded {clips.Count} supplied recordings.");
        }

        /// <summary>
        /// Accepts only a canonical 44-byte-header WAV of at most 1 MiB. The header must have a
        /// 16-byte fmt chunk, format 1, one channel, SampleRate, 16 bits and a data chunk that
        /// fills the rest of the file. The samples are then block-copied straight into shorts.
        /// </summary>
        internal static short[] ReadPcm(string path) {
            byte[] file = System.IO.File.ReadAllBytes(path);
            if (file.Length < 46 || file.Length > 1024 * 1024 || BitConverter.ToUInt32(file, 0) != 0x46464952u ||
                BitConverter.ToUInt32(file, 8) != 0x45564157u || BitConverter.ToUInt32(file, 12) != 0x20746D66u ||
                BitConverter.ToInt32(file, 16) != 16 || BitConverter.ToInt16(file, 20) != 1 ||
                BitConverter.ToInt16(file, 22) != 1 || BitConverter.ToInt32(file, 24) != DALVEVIKVoiceOutput.SampleRate ||
                BitConverter.ToInt16(file, 34) != 16 || BitConverter.ToUInt32(file, 36) != 0x61746164u ||
                BitConverter.ToInt32(file, 40) != file.Length - 44 || (file.Length & 1) != 0)
                throw new System.IO.IOException("Expected a 32 kHz mono 16-bit PCM WAV.");
            short[] pcm = new short[(file.Length - 44) / 2];
            Buffer.BlockCopy(file, 44, pcm, 0, file.Length - 44);
            return pcm;
        }

        void Awake() {
            body = GetComponent<RoR2.CharacterBody>();
            // Arrival can play no earlier than 4.7 s after the component wakes.
            arrivalDue = Time.time + 4.7f;
        }

        void OnEnable() { GlobalEventManager.onDeathProcServer += OnCharacterDeath; }
        void OnDisable() {
            GlobalEventManager.onDeathProcServer -= OnCharacterDeath;
            output?.Dispose(); output = null;
        }

        private bool IsLocalPlayer => body && body.isPlayerControlled && body.hasEffectiveAuthority;

        void Update() {
            if (!IsLocalPlayer || !body.healthComponent || !body.healthComponent.alive || unavailable) return;
            bool paused = Time.timeScale < 0.001f;
            // A time scale near zero counts as paused, and the change is passed to the output.
            if (paused != this.paused) { this.paused = paused; output?.SetPaused(this.paused); }
            if (paused || DALVEVIKTransformation.IsAwakening(body)) return;
            // Arrival also waits until the body is no longer in the teleporter spawn state.
            if (!(EntityStateMachine.FindByCustomName(gameObject, "Body")?.state is SpawnTeleporterState) &&
                RoR2.Run.instance && greetedRun != RoR2.Run.instance && Time.time >= arrivalDue) {
                greetedRun = RoR2.Run.instance;
                nextTaunt = Time.time + 10f;
                Play("arrival"); searchDue = Time.time + 13f;
            }

            float fraction = body.healthComponent.combinedHealthFraction;
            // Hurt uses hysteresis: it fires at 40% health or below, rearms only at 65% or above,
            // and has a 20 s cooldown. Example: dropping to 0.35 plays it, healing to 0.6 keeps it
            // disarmed, and healing to 0.7 rearms it.
            if (!hurt && fraction <= 0.4f && Time.time >= nextHurt && Play("hurt", interrupt: true)) {
                hurt = true; nextHurt = Time.time + 20f;
            } else if (fraction >= 0.65f) hurt = false;
            if (Time.time >= searchDue && fraction >= 0.65f) {
                // Retries every frame while health is high and output is idle, until playback
                // actually starts.
                if (output?.Playing != true && Play("search")) searchDue = float.PositiveInfinity;
            }
        }

        private void OnCharacterDeath(RoR2.DamageReport report) {
            // Taunts only for kills by this body of another body, with a 19 s cooldown.
            if (IsLocalPlayer && !DALVEVIKTransformation.IsAwakening(body) && report.attackerBody == body &&
                report.victimBody != body && Time.time >= nextTaunt && Play("taunt")) nextTaunt = Time.time + 19f;
        }

        /// <summary>
        /// Returns true only when playback starts. interrupt skips the busy check.
        /// </summary>
        private bool Play(string cue, bool interrupt = false) {
            if (unavailable || paused || !clips.TryGetValue(cue, out short[] pcm)) return false;
            if (!interrupt && (output?.Playing ?? false)) return false;
            try {
                output ??= new DALVEVIKVoiceOutput();
                float volume = SfxVolume();
                // A zero volume returns false, so a pending search cue keeps retrying.
                if (volume <= 0f) return false;
                output.Play(pcm, volume);
                Log.Info("DALVEVIK voice played: " + cue + ".");
                return true;
            }
            catch (Exception error) when (error is InvalidOperationException || error is DllNotFoundException ||
                                          error is EntryPointNotFoundException) {
                // After one of these errors the component never attempts playback again.
                unavailable = true;
                Log.Warning("DALVEVIK voice playback unavailable: " + error.Message);
                return false;
            }
        }

        // Both volume convars are read as 0-100 and scaled to 0-1; a missing value counts as full volume.
        internal static float SfxVolume() => GameVolume("volume_master") * GameVolume("volume_sfx");
        private static float GameVolume(string name) => float.TryParse(RoR2.Console.instance?.FindConVar(name)?.GetString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? Mathf.Clamp01(value / 100f) : 1f;
    }
}
