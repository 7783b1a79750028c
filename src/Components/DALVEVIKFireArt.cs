/*
 * Builds four sprite materials (flame, blue flame, smoke and spark) and drives a rank-scaled flame
 * crown with them. Load only records the VFX folder; Prepare then builds the materials once, using
 * a PNG atlas from that folder for each flame when one decodes and painting textures pixel by
 * pixel otherwise. DALVEVIKFireCrown.Create calls Prepare, builds a core flame system, a
 * spire-flame system and a light, and leaves the crown inactive. Show is then called with a rank:
 * it turns the crown on or off, places it above the head, re-tunes the core flame only when the
 * rank changes, and emits spire flames on a fixed timer.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    /// <summary>Flame, smoke and spark materials, loaded from atlases when present and painted procedurally otherwise.</summary>
    internal static class DALVEVIKFireArt {
        /// <summary>
        /// Stays null until Load runs; LoadAtlas returns null while it is null or empty, so Prepare
        /// falls back to painted textures.
        /// </summary>
        private static string textureDirectory;
        internal static Material Flame { get; private set; }
        internal static Material BlueFlame { get; private set; }
        internal static Material Smoke { get; private set; }
        internal static Material Spark { get; private set; }
        /// <summary>
        /// Heat blends between these four stops at temperatures 0, 0.42, 0.78 and 1.
        /// </summary>
        private static readonly Color DeepRed = new Color(0.370f, 0.017f, 0.015f);
        private static readonly Color Orange = new Color(1f, 0.260f, 0.025f);
        private static readonly Color Gold = new Color(1f, 0.720f, 0.200f);
        private static readonly Color WhiteHot = new Color(1f, 0.960f, 0.800f);

        /// <summary>
        /// Reads no files; it must run before Prepare for the atlases to be found.
        /// </summary>
        internal static void Load(string pluginDirectory) {
            textureDirectory = Path.Combine(pluginDirectory, "DALVEVIKAssets", "VFX");
        }

        /// <summary>
        /// Returns at once if Flame already exists, so the materials are built only once. If the
        /// Sprites/Default shader is not found, all four stay null and a later call tries again.
        /// </summary>
        internal static void Prepare() {
            if (Flame) return;
            Shader sprite = Shader.Find("Sprites/Default");
            if (!sprite) return;
            // The ?? falls back to a painted flipbook when the atlas file is missing, fails to
            // decode or throws an IO or access error.
            Flame = Material(sprite, "DALVEVIK moving flame", LoadAtlas("flame.png") ?? PaintFlame(false));
            BlueFlame = Material(sprite, "DALVEVIK blue combustion", LoadAtlas("blue-flame.png") ?? PaintFlame(true));
            // u and v are pixel-centre coordinates in 0..1. spherical is 1 at the centre, 0 on the
            // inscribed circle and negative in the corners, so corner alpha clamps to 0 through
            // Smooth. For example, a corner gives spherical = 1 - 2 = -1.
            Smoke = Material(sprite, "DALVEVIK turbulent smoke", Paint(96, 96, "DALVEVIK drifting ash", (x, y) => {
                float u = (x + 0.5f) / 96f, v = (y + 0.5f) / 96f;
                float spherical = 1f - new Vector2(u * 2f - 1f, v * 2f - 1f).sqrMagnitude;
                float body = Mathf.PerlinNoise(u * 4.1f + 13.8f, v * 3.8f + 18.0f);
                float breakup = Mathf.PerlinNoise(u * 10.9f + body * 2.2f, v * 13.0f);
                return new Color(0.78f, 0.70f, 0.66f, Smooth(0.04f, 0.82f, spherical * (body * 0.7f + breakup * 0.32f)));
            }));
            // across runs -1..1 horizontally and along runs 0..1 upward. The streak peaks at along
            // 0.74 on the centre line, where 1 - 0 - 0 = 1. Alpha fades in between along 0.03 and
            // 0.31 and fades out between 0.89 and 1.
            Spark = Material(sprite, "DALVEVIK cinder streak", Paint(24, 40, "DALVEVIK ember streak", (x, y) => {
                float across = (x + 0.5f) / 24f * 2f - 1f;
                float along = (y + 0.5f) / 40f;
                float streak = Mathf.Clamp01(1f - Mathf.Abs(along - 0.74f) * 1.43f - Mathf.Abs(across) * 1.07f);
                return new Color(1f, 1f, 1f, streak * Smooth(0.03f, 0.31f, along) * (1f - Smooth(0.89f, 1f, along)));
            }));
        }

        /// <summary>
        /// Paints a 256x384 texture as a 4x4 grid of 64x96 frames, matching the 4x4 sheet that
        /// AnimateFlame sets up.
        /// </summary>
        private static Texture2D PaintFlame(bool blue) {
            return Paint(256, 384, "DALVEVIK flame flipbook", (x, y) => {
                // y/96 counts rows from the bottom, and 3 minus that flips them, so frame 0 is the
                // top-left tile. For example, x=70, y=300 gives row 0 and column 1, which is frame
                // 1.
                int frame = (3 - y / 96) * 4 + x / 64;
                // t runs 0 to 15/16. Rising turns v - t into an angle, so t = 1 would match t = 0
                // and the 16 frames loop without a seam.
                float u = (x % 64 + 0.5f) / 64f, v = (y % 96 + 0.5f) / 96f, t = frame / 16f;
                float lateral = Rising(u * 2.8f, v - t, 3);
                float ragged = Rising(u * 11f + lateral * 1.9f, v - t, 4);
                // The flame narrows from 0.43 of the frame width at the base to 0.046 at the tip.
                // Its centre sways with the lateral noise, more strongly toward the top because
                // the sway is scaled by v.
                float width = Mathf.Lerp(0.430f, 0.046f, v);
                float center = 0.5f + (lateral - 0.5f) * v * 0.7f;
                // body is 1 on the centre line, 0 at one width away and negative beyond that.
                float body = 1f - Mathf.Abs(u - center) / width;
                float licks = Smooth(0.4f, 0.63f, ragged) * (1f - Mathf.Clamp01(Mathf.Abs(u - center) * 2.6f));
                // Fades the flame in over the bottom 16% of the frame and out between 69% and 99%
                // of its height.
                float vertical = Smooth(0f, 0.16f, v) * (1f - Smooth(0.69f, 0.99f, v));
                // Temperature cools with height: the factor is 1.21 at the base and 0.38 at the
                // top.
                float temperature = Mathf.Clamp01((body * 0.92f + ragged * 0.31f) * (1.21f - v * 0.83f));
                Color hot = blue
                    ? Color.Lerp(new Color(0.05f, 0.28f, 0.96f), new Color(0.76f, 0.98f, 1f), temperature)
                    : Heat(temperature);
                hot.a = vertical * Smooth(-0.13f, 0.44f, body + licks * v * 0.69f);
                return hot;
            });
        }

        /// <summary>
        /// A random start frame in 0..0.999 desynchronises particles. cycles is rounded and clamped
        /// to 1 or 2, so 0.94 and 1.05 both give 1 and 2.6 gives 2.
        /// </summary>
        internal static void AnimateFlame(ParticleSystem system, float cycles) {
            ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 4;
            sheet.numTilesY = 4;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            sheet.cycleCount = Mathf.Clamp(Mathf.RoundToInt(cycles), 1, 2);
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
        }

        /// <summary>
        /// Alpha starts at 32% of alpha, peaks at alpha at 12% of lifetime, drops to 55% at
        /// mid-life and reaches 0 at death. The colour blends from start to end over the same
        /// lifetime.
        /// </summary>
        internal static void Cool(ParticleSystem system, Color start, Color end, float alpha) {
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(start, 0), new GradientColorKey(end, 1) }, new[] {
                new GradientAlphaKey(alpha * 0.32f, 0), new GradientAlphaKey(alpha, 0.12f), new GradientAlphaKey(alpha * 0.55f, 0.55f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
        }

        /// <summary>
        /// Returns null when Load has not run, when the file is missing, or when decoding fails, in
        /// which case the texture is destroyed. IO and access errors are logged and also give null;
        /// other exceptions propagate.
        /// </summary>
        internal static Texture2D LoadAtlas(string fileName, bool mipmaps = false) {
            if (string.IsNullOrEmpty(textureDirectory)) return null;
            string path = Path.Combine(textureDirectory, fileName);
            try {
                if (!File.Exists(path)) return null;
                byte[] data = File.ReadAllBytes(path);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps) {
                    name = fileName,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // LoadImage resizes the 2x2 placeholder to the image's size. The true argument
                // makes the texture non-readable after upload.
                if (ImageConversion.LoadImage(texture, data, true)) return texture;
                UnityEngine.Object.Destroy(texture);
            } catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) {
                Log.Warning("DALVEVIK flame atlas " + fileName + " could not load: " + x.Message);
            }
            return null;
        }

        /// <summary>
        /// Samples the pixels row by row from the bottom. Each Color is converted to a Color32 byte
        /// colour when stored. Apply(false, true) uploads without mipmaps and drops the CPU-side
        /// copy.
        /// </summary>
        private static Texture2D Paint(int width, int height, string name, Func<int, int, Color> sample) {
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) pixels[y * width + x] = sample(x, y);
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
        private static Material Material(Shader shader, string label, Texture texture) => new Material(shader) { name = label, mainTexture = texture };
        /// <summary>
        /// Maps value to 0..1 over the range low..high, clamped at both ends, with eased edges. For
        /// example, Smooth(0.4, 0.63, 0.515) = 0.5.
        /// </summary>
        private static float Smooth(float low, float high, float value) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(low, high, value));
        /// <summary>
        /// Samples Perlin noise along a circle driven by v, so v and v + 1 return the same value.
        /// The flipbook loop relies on this.
        /// </summary>
        private static float Rising(float u, float v, float scale) { float angle = v * Mathf.PI * 2f; return Mathf.PerlinNoise(u + Mathf.Cos(angle) * 0.64f, 11f + Mathf.Sin(angle) * scale * 0.37f); }
        /// <summary>
        /// Piecewise blend. For example, temperature 0.6 gives (0.6 - 0.42) / 0.36 = 0.5, halfway
        /// between Orange and Gold.
        /// </summary>
        private static Color Heat(float temperature) {
            if (temperature < 0.42f) return Color.Lerp(DeepRed, Orange, temperature / 0.42f);
            if (temperature < 0.78f) return Color.Lerp(Orange, Gold, (temperature - 0.42f) / 0.36f);
            return Color.Lerp(Gold, WhiteHot, (temperature - 0.78f) / 0.22f);
        }
    }

    /// <summary>The rank aura: a flame crown above the head with spire flames around it and a flickering light.</summary>
    internal sealed class DALVEVIKFireCrown : MonoBehaviour {
        /// <summary>
        /// Colour of the glint light.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.78f, 0.27f);

        [SerializeField] private ParticleSystem flame;
        [SerializeField] private ParticleSystem spireFlames;
        [SerializeField] private Light glint;
        /// <summary>
        /// Starts at 0. Show returns before the rank check when the rank is 0, so the first
        /// positive rank always tunes the core flame.
        /// </summary>
        private int lastRank;
        /// <summary>
        /// Time.time at which the next round of spire flames may be emitted.
        /// </summary>
        private float nextSpireFlame;

        /// <summary>
        /// The core flame's parent is rotated -90 degrees about X, which turns local forward
        /// (0,0,1) into up (0,1,0). The spire system's shape is disabled because Show emits every
        /// spire particle at an explicit position. The crown is returned inactive.
        /// </summary>
        internal static DALVEVIKFireCrown Create(Transform parent) {
            GameObject gameObject = new GameObject("Ignition fire crown");
            gameObject.transform.SetParent(parent, false);
            DALVEVIKFireCrown crown = gameObject.AddComponent<DALVEVIKFireCrown>();
            DALVEVIKFireArt.Prepare();

            GameObject flameParent = new GameObject("Crown flame and cinders");
            flameParent.transform.SetParent(gameObject.transform, false);
            flameParent.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            crown.flame = DALVEVIKBlazeAppearance.AddFlame(flameParent, 0.18f, 20f, 0.68f, true, DALVEVIKFireArt.Flame);
            DALVEVIKFireArt.AnimateFlame(crown.flame, 0.94f);
            DALVEVIKFireArt.Cool(crown.flame, Color.white, new Color(0.8f, 0.24f, 0.1f), 0.99f);
            ParticleSystem.ShapeModule shape = crown.flame.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radiusThickness = 0.16f;
            ParticleSystem.MainModule main = crown.flame.main;
            main.startColor = Color.white;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.41f);

            GameObject spireParent = new GameObject("Flame climbing the crown spires");
            spireParent.transform.SetParent(gameObject.transform, false);
            crown.spireFlames = DALVEVIKBlazeAppearance.AddFlame(spireParent, 0.1f, 0f, 0f, true, DALVEVIKFireArt.Flame);
            ParticleSystem.ShapeModule spireShape = crown.spireFlames.shape;
            spireShape.enabled = false;
            ParticleSystem.MainModule spireMain = crown.spireFlames.main;
            spireMain.startColor = Color.white;
            spireMain.startSize3D = true;
            spireMain.maxParticles = 110;
            DALVEVIKFireArt.AnimateFlame(crown.spireFlames, 1.05f);
            DALVEVIKFireArt.Cool(crown.spireFlames, Color.white, new Color(0.83f, 0.38f, 0.1f), 0.86f);

            crown.glint = gameObject.AddComponent<Light>();
            crown.glint.color = Gold;
            crown.glint.shadows = LightShadows.None;
            gameObject.SetActive(false);
            return crown;
        }

        /// <summary>
        /// Call with the current rank; a rank of 0 or less hides the crown. TransformVector applies
        /// the model's rotation and scale to the head offset.
        /// </summary>
        internal void Show(int rank, Transform head, Transform model) {
            bool active = rank > 0;
            if (gameObject.activeSelf != active) gameObject.SetActive(active);
            if (!active) return;
            // Visual rank grows linearly up to 5, then eases toward 10.
            float visual = rank <= 5 ? rank : 5f + 5f * (1f - Mathf.Exp(-(rank - 5) / 8f));
            Vector3 onHead = head.position + model.TransformVector(new Vector3(0f, 0.23f + 0.015f * (visual - 1f), 0.016f));
            transform.SetPositionAndRotation(onHead, model.rotation);
            // For example, visual 1 gives a radius of 0.167, a height of 0.116 and 5 spires, while
            // visual 5 gives 0.291, 0.376 and 13 spires. Because visual stays below 10, there are
            // at most 23 spires.
            float coreRadius = 0.167f + 0.031f * (visual - 1f);
            float flameHeight = 0.116f + 0.065f * (visual - 1f);
            int spires = Mathf.RoundToInt(5f + 2f * (visual - 1f));
            // The emission, shape, size, speed and light range are written only when the rank
            // changes, not every frame.
            if (lastRank != rank) {
                lastRank = rank;
                ParticleSystem.EmissionModule emission = flame.emission;
                emission.rateOverTime = 40f + 13f * visual;
                ParticleSystem.ShapeModule shape = flame.shape;
                shape.radius = coreRadius;
                ParticleSystem.MainModule main = flame.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.18f + 0.026f * visual, 0.28f + 0.036f * visual);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f + 0.046f * visual, 0.4f + 0.11f * visual);
                glint.range = 1f + 0.31f * visual;
                Log.Debug(string.Format("DALVEVIK crown rank {0}: {1} spires, {2:F2}m radius.", rank, spires, coreRadius));
            }
            float now = Time.time;
            // Perlin noise, roughly 0..1, scales the base intensity by about 0.79 to 1.21 for
            // flicker.
            glint.intensity = (0.34f + visual * 0.15f) * (0.79f + 0.42f * Mathf.PerlinNoise(now * 6f, 5.7f));
            // Emits spire flames at most every 0.058 s whatever the frame rate. A slower frame
            // still emits only one round.
            if (now >= nextSpireFlame) {
                nextSpireFlame = now + 0.058f;
                for (int i = 0; i < spires; i++) {
                    // The spires are evenly spaced around the ring. flutter is noise varying per
                    // spire and over time, and it drives height, speed, lifetime, size and tilt.
                    float angle = i * Mathf.PI * 2f / spires, flutter = Mathf.PerlinNoise(i * 3.1f, now * 5f);
                    Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    // Each particle starts just outside the core radius, at 32% to 56% of the
                    // flame height.
                    ParticleSystem.EmitParams burst = new ParticleSystem.EmitParams {
                        position = outward * (coreRadius + 0.012f) + Vector3.up * (flameHeight * (0.32f + flutter * 0.24f)),
                        velocity = Vector3.up * (0.4f + flutter * 0.72f + visual * 0.055f) + outward * 0.067f,
                        startLifetime = 0.15f + 0.15f * flutter,
                        startColor = Color.white,
                        startSize3D = new Vector3(0.19f + flutter * 0.063f, 0.19f + flameHeight * 0.61f, 0.15f),
                        rotation = (flutter - 0.5f) * 31f
                    };
                    spireFlames.Emit(burst, 1);
                }
            }
        }
    }
}
