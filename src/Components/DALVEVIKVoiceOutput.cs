/*
 * Plays one 16-bit mono clip at a time through the Windows waveOut API. The constructor opens the
 * device. Play scales a copy of the samples, pins it and queues one prepared header. Playing polls
 * that header's done flag and frees the clip once the device is finished with it. The device,
 * header pointer and pinned handle are shared state that ReleaseClip and Dispose tear down.
 */
using System;
using System.Runtime.InteropServices;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	/// <summary>Minimal Windows-only player for the independent DALVEVIK voice lines.</summary>
	internal sealed class DALVEVIKVoiceOutput : IDisposable {
		internal const int SampleRate = 32000;
		private const int HeaderDone = 1;

		/// <summary>
		/// Two-byte packing keeps this struct in the WAVEFORMATEX layout that waveOutOpen reads.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		private struct WaveFormat {
			internal ushort Tag;
			internal ushort Channels;
			internal uint SampleRate;
			internal uint BytesPerSecond;
			internal ushort BlockAlign;
			internal ushort BitsPerSample;
			internal ushort ExtraSize;
		}

		/// <summary>
		/// Fields follow the native WAVEHDR order, and pointer-sized fields follow process bitness,
		/// which is why HeaderSize and FlagsOffset are measured at run time instead of written as
		/// constants.
		/// </summary>
		private struct WaveHeader {
			internal IntPtr Data;
			internal uint ByteLength;
			internal uint BytesRecorded;
			internal UIntPtr User;
			internal uint Flags;
			internal uint Loops;
			internal IntPtr Next;
			internal UIntPtr Reserved;
		}

		private static readonly uint HeaderSize = (uint)Marshal.SizeOf<WaveHeader>();
		private static readonly int FlagsOffset = (int)Marshal.OffsetOf<WaveHeader>("Flags");

		[DllImport("winmm.dll")]
		private static extern uint waveOutOpen(out IntPtr device, uint id, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
		[DllImport("winmm.dll")]
		private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
		[DllImport("winmm.dll")]
		private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
		[DllImport("winmm.dll")]
		private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
		[DllImport("winmm.dll")]
		private static extern uint waveOutPause(IntPtr device);
		[DllImport("winmm.dll")]
		private static extern uint waveOutRestart(IntPtr device);
		[DllImport("winmm.dll")]
		private static extern uint waveOutReset(IntPtr device);
		[DllImport("winmm.dll")]
		private static extern uint waveOutClose(IntPtr device);

		private IntPtr device;
		private IntPtr header;
		private GCHandle sampleHandle;
		private bool prepared;

		internal DALVEVIKVoiceOutput() {
			// The format is PCM with one channel at 16 bits, so 32000 samples per second come to
			// 64000 bytes per second in 2-byte frames.
			var format = new WaveFormat {
				Tag = 1, Channels = 1, SampleRate = (uint)SampleRate,
				BytesPerSecond = (uint)(SampleRate * 2), BlockAlign = 2, BitsPerSample = 16
			};
			// The all-ones id asks for the default wave mapper. A nonzero result throws, so the
			// constructor fails instead of returning an unusable player.
			Check(waveOutOpen(out device, 0xFFFFFFFFu, ref format, IntPtr.Zero, IntPtr.Zero, 0), "opening the audio device");
		}

		internal bool Playing {
			get {
				if (header == IntPtr.Zero) {
					return false;
				}
				// Reading this property has a side effect: once the device sets the done bit, the
				// clip is released and the header cleared, so later reads return false at once.
				bool done = (Marshal.ReadInt32(header, FlagsOffset) & HeaderDone) != 0;
				if (done) {
					ReleaseClip();
				}
				return !done;
			}
		}

		internal void Play(short[] source, float gain) {
			// A clip still in the device is stopped first, so its buffer is handed back before
			// ReleaseClip unprepares and frees it.
			if (Playing) {
				Check(waveOutReset(device), "interrupting a voice line");
			}
			ReleaseClip();
			// The caller's array is left unchanged, and the scaled copy is the array that stays
			// pinned until it is released.
			var samples = new short[source.Length];
			for (int i = 0; i < samples.Length; i++) {
				samples[i] = (short)(source[i] * gain);
			}
			sampleHandle = GCHandle.Alloc(samples, GCHandleType.Pinned);
			try {
				header = Marshal.AllocHGlobal((int)HeaderSize);
				uint sampleBytes = (uint)(samples.Length * sizeof(short));
				Marshal.StructureToPtr(new WaveHeader { Data = sampleHandle.AddrOfPinnedObject(), ByteLength = sampleBytes }, header, false);
				Check(waveOutPrepareHeader(device, header, HeaderSize), "preparing a voice line");
				prepared = true;
				Check(waveOutWrite(device, header, HeaderSize), "playing a voice line");
			} catch {
				ReleaseClip();
				throw;
			}
		}

		internal void SetPaused(bool paused) {
			if (device != IntPtr.Zero) {
				if (paused) {
					waveOutPause(device);
				} else {
					waveOutRestart(device);
				}
			}
		}

		public void Dispose() {
			if (device == IntPtr.Zero) {
				return;
			}
			// Reset runs first so any queued buffer is returned before its header is unprepared
			// and freed and the device is closed.
			waveOutReset(device);
			ReleaseClip();
			waveOutClose(device);
			device = IntPtr.Zero;
		}

		private void ReleaseClip() {
			if (header != IntPtr.Zero) {
				// Unprepare runs only after a successful prepare. The header and pin are freed
				// either way, and a second call finds nothing left to free.
				if (prepared) {
					waveOutUnprepareHeader(device, header, HeaderSize);
				}
				prepared = false;
				Marshal.FreeHGlobal(header);
				header = IntPtr.Zero;
			}
			if (sampleHandle.IsAllocated) {
				sampleHandle.Free();
			}
		}

		private static void Check(uint result, string action) {
			if (result != 0) {
				throw new InvalidOperationException($"Windows audio error {result} while {action}.");
			}
		}
	}
}
