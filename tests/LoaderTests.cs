/*
 * Checks the plug-in's file loaders against the files shipped beside the test assembly and against
 * small files built byte by byte. All tests share one game host and read its log. The run tests
 * and the model-rejection test compare only log lines added after a recorded count, because
 * earlier tests leave their lines behind. The WAV test writes a 44-byte header plus data to a temp
 * file and expects either samples or one fixed IOException message. The model test packs a gzip
 * model next to copies of the shipped PNGs and loads it, expecting one error line while the
 * earlier model stays in use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DALVEVIK.Host;
using ObbeZo.Survivors.DALVEVIK.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace DALVEVIK.Tests
{
    /// <summary>The shipped files the plug-in loads (model, voice) and the loaders' rejections of bad ones.</summary>
    public class LoaderTests
    {
        /// <summary>
        /// Every test uses the same shared host, so the log and the loaded model carry over from
        /// earlier tests.
        /// </summary>
        private readonly GameHost host = GameHost.Shared;

        [Fact]
        public void ShippedModelLoadsAndDrivesTheBodyAndDisplayPose()
        {
            host.StartRun();
            // These counts come from the shipped model file; the 24 matches the skinned body's
            // bone array checked below.
            Assert.Contains("Info: DALVEVIK model loaded: 24 body bones, 5 weapon bones.", host.Log);
            Assert.Contains(host.Log, line => line.StartsWith("Info: DALVEVIK model applied to DALVEVIKDisplay: 24 pose joints,"));
            CharacterModel model = host.Body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            var body = Assert.IsType<SkinnedMeshRenderer>(model.baseRendererInfos[0].renderer);
            Assert.Equal("DALVEVIK body", body.sharedMesh.name);
            Assert.Equal(24, body.bones.Length);
            Assert.NotNull(host.Survivor.displayPrefab.GetComponent<DALVEVIKPoseDriver>());
        }

        [Fact]
        public void VoiceLinesPlayThroughTheDeviceAndEndWhenItMarksThemDone()
        {
            host.StartRun();
            // Lines logged before this point belong to earlier runs, so only later lines are
            // searched.
            int seen = host.Log.Count;
            host.Step(5f);
            Assert.Contains("Info: DALVEVIK voice played: arrival.", host.Log.Skip(seen));
            // The search line, 13 s later, waits until the device has finished the arrival line.
            host.Step(13f);
            Assert.Contains("Info: DALVEVIK voice played: search.", host.Log.Skip(seen));
        }

        [Theory]
        [InlineData("valid")]
        [InlineData("RIFF")]
        [InlineData("WAVE")]
        [InlineData("rate")]
        [InlineData("channels")]
        [InlineData("bits")]
        [InlineData("odd length")]
        [InlineData("too short")]
        [InlineData("too long")]
        public void ReadPcmTakesOnly32KHzMono16BitPcm(string fault)
        {
            // 64 bytes make 32 samples, and 65 is not a whole number of 16-bit samples. With the
            // 44-byte header, 1024 * 1024 - 42 bytes of data give a file of 1 MiB plus 2 bytes.
            int dataLength = fault == "too short" ? 0 : fault == "too long" ? 1024 * 1024 - 42 : fault == "odd length" ? 65 : 64;
            var file = new MemoryStream();
            using (var w = new BinaryWriter(file, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes(fault == "RIFF" ? "RIFX" : "RIFF"));
                // The RIFF size counts everything after its first 8 bytes: the 36 remaining header
                // bytes plus the data.
                w.Write(36 + dataLength);
                w.Write(Encoding.ASCII.GetBytes(fault == "WAVE" ? "AVI fmt " : "WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)(fault == "channels" ? 2 : 1));
                w.Write(fault == "rate" ? 44100 : 32000);
                // Byte rate and block align stay at 32000 × 2 and 2 in every case, so each fault
                // changes a single field.
                w.Write(64000);
                w.Write((short)2);
                w.Write((short)(fault == "bits" ? 8 : 16));
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(dataLength);
                // Byte i holds i, so in the valid case sample 1 is bytes 2 and 3 read
                // little-endian, which gives 0x0302.
                for (int i = 0; i < dataLength; i++) w.Write((byte)i);
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file.ToArray());
            try
            {
                if (fault == "valid")
                {
                    short[] pcm = DALVEVIKVoice.ReadPcm(path);
                    Assert.Equal(32, pcm.Length);
                    Assert.Equal(0x0302, pcm[1]);
                }
                else Assert.Equal("Expected a 32 kHz mono 16-bit PCM WAV.", Assert.Throws<IOException>(() => DALVEVIKVoice.ReadPcm(path)).Message);
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData("magic", "Unsupported DALVEVIK model format.")]
        [InlineData("version", "Unsupported DALVEVIK model format.")]
        [InlineData("no bones", "Invalid DALVEVIK bone count: 0.")]
        [InlineData("161 bones", "Invalid DALVEVIK bone count: 161.")]
        [InlineData("parent", "Invalid DALVEVIK parent bone for Hips.")]
        [InlineData("truncated", "Unable to read beyond the end of the stream.")]
        public void ModelLoaderRejectsABadFileAndKeepsTheLoadedModel(string fault, string message)
        {
            // A fresh temp folder gets copies of the shipped textures, so the written model is the
            // file under test.
            string plugin = Directory.CreateTempSubdirectory("dalvevik-model").FullName, assets = Path.Combine(plugin, "DALVEVIKAssets");
            Directory.CreateDirectory(assets);
            foreach (string png in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "DALVEVIKAssets"), "DALVEVIK_*.png"))
                File.Copy(png, Path.Combine(assets, Path.GetFileName(png)));
            using (var w = new BinaryWriter(new GZipStream(File.Create(Path.Combine(assets, "DALVEVIKModel.bin.gz")), CompressionLevel.Fastest)))
                WriteModel(w, fault);
            int seen = host.Log.Count;
            DALVEVIKVisualAssets.Load(plugin);
            Directory.Delete(plugin, true);
            // Exactly one new line is expected, the error, with no success line beside it.
            string logged = Assert.Single(host.Log.Skip(seen));
            Assert.StartsWith("Error: DALVEVIK model could not load: " + message, logged);
            // The model loaded at start-up (with its longsword and hammer) stays in use.
            Assert.True(DALVEVIKVisualAssets.HasLongsword && DALVEVIKVisualAssets.HasHammer);
        }

        /// <summary>Header, grip pose, then one "Hips" bone and three vertices of which only one is written.</summary>
        private static void WriteModel(BinaryWriter w, string fault)
        {
            // Each fault but "truncated" changes a field that is checked before the data runs out.
            // The truncated case has no field of its own; it fails because the file stops after
            // one of three vertices.
            w.Write(fault == "magic" ? 0x4D475444u : 0x4D475443u);
            w.Write(fault == "version" ? 2 : 1);
            Floats(w, 0f, 0f, 0f, 0f, 0f, 0f, 1f);
            w.Write(fault == "no bones" ? 0 : fault == "161 bones" ? 161 : 1);
            w.Write((ushort)4);
            w.Write(Encoding.UTF8.GetBytes("Hips"));
            // -1 marks the root, while 0 makes Hips, the only bone, its own parent.
            w.Write(fault == "parent" ? 0 : -1);
            Floats(w, 0f, 1f, 0f, 0f, 0f, 0f, 1f);
            // Three is declared here, yet only one vertex and its four weights follow, so a loader
            // that gets this far reads past the end.
            w.Write(3);
            w.Write(3);
            Floats(w, 0f, 0f, 0f, 0f, 1f, 0f, 0.5f, 0.5f);
            // Four pairs of bone index and weight, with the whole weight on bone 0.
            for (int i = 0; i < 4; i++) { w.Write((ushort)0); w.Write(i == 0 ? 1f : 0f); }
        }

        private static void Floats(BinaryWriter w, params float[] values)
        {
            foreach (float value in values) w.Write(value);
        }
    }
}
