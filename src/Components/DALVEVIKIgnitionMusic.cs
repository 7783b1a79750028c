/*
 * Loads ignition.wav once into a shared sample buffer cut to ten seconds, and plays it through a
 * DALVEVIKVoiceOutput created on demand. The output pauses while the time scale is near zero. It
 * is disposed when playback ends, when the component is disabled, or when playback throws.
 */
using System;
using System.IO;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	/// <summary>Plays the Ignition music cue, trimmed to ten seconds, pausing while the game is paused.</summary>
	internal sealed class DALVEVIKIgnitionMusic : MonoBehaviour {
		private const int CueSeconds = 10;
		private static short[] cue;
		private DALVEVIKVoiceOutput output;
		private bool paused, unavailable;

		internal static void Load(string pluginDirectory) {
			string path = Path.Combine(pluginDirectory, "DALVEVIKAssets", "Music", "ignition.wav");
			if (!File.Exists(path)) return;
			try {
				cue = DALVEVIKVoice.ReadPcm(path);
				// Keeps only the first CueSeconds * SampleRate samples; shorter files are kept as
				// read.
				if (cue.Length > CueSeconds * DALVEVIKVoiceOutput.SampleRate)
					Array.Resize(ref cue, CueSeconds * DALVEVIKVoiceOutput.SampleRate);
			} catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) {
				Log.Warning("DALVEVIK Ignition music could not load: " + x.Message);
			}
		}

		internal void Play() {
			float volume = DALVEVIKVoice.SfxVolume();
			if (cue == null || volume <= 0f || unavailable) return;
			try {
				output = output ?? new DALVEVIKVoiceOutput();
				output.Play(cue, volume);
				// A time scale below 0.001 counts as paused, so music started during a pause
				// begins paused.
				paused = Time.timeScale < 0.001f;
				output.SetPaused(paused);
				Log.Info(string.Format("DALVEVIK Ignition music started ({0:F2}s).", cue.Length / (float)DALVEVIKVoiceOutput.SampleRate));
			} catch (Exception x) when (x is InvalidOperationException || x is DllNotFoundException || x is EntryPointNotFoundException) {
				// Latches on, so every later Play call returns without trying again.
				unavailable = true;
				OnDisable();
				Log.Warning("DALVEVIK Ignition music playback unavailable: " + x.Message);
			}
		}

		private void Update() {
			if (output == null) return;
			// Disposes the output once playback ends, so Update then returns early until the next
			// Play.
			if (!output.Playing) { OnDisable(); return; }
			bool shouldPause = Time.timeScale < 0.001f;
			if (paused != shouldPause) output.SetPaused(paused = shouldPause);
		}

		private void OnDisable() {
			output?.Dispose();
			output = null;
		}
	}
}
