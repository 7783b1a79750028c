/*
 * Builds a short-lived column of light for the awakening and animates it from an age value handed
 * to Sample. Create spawns the object. Initialize builds two crossed-card beams, one accent (seven
 * lightning forks, a solar ring strip or a ground flame) and a point light. Sample maps the age to
 * widths, tints, ring or flame size, and light intensity. The class has no Update of its own, so
 * the look only changes when a caller passes Sample a new age. While alive it also serves camera
 * state from the owning scene, blocks player look and control, and keeps the HUD; the vane mesh
 * and its gradient material are static and built once for every instance.
 */
using RoR2;
using UnityEngine; 
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    // Crossed, billboarded vanes of light for the awakening: warm with fire or a solar ring at the
    // foot, blue-white with lightning forks.
    internal sealed class DALVEVIKAwakeningLight : MonoBehaviour, ICameraStateProvider {
        static readonly Color PaleGold = new Color(1, 0.85f, 0.53f);
        static readonly int Tint = Shader.PropertyToID("_Color");
        static Material columnMaterial;
        static Mesh crossedCards;
        MeshRenderer core, glow;
        ParticleSystem flame;
        Light lightSource;
        MaterialPropertyBlock properties;
        ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening scene;
        bool lightning, radiant;
        LineRenderer solarRing;
        LightningChannel[] forks;
        bool cracked;

        /// <summary>
        /// The root is placed at origin facing the given direction, and destroying it after 3.22
        /// seconds takes the child cards, forks, flame and light with it.
        /// </summary>
        internal static DALVEVIKAwakeningLight Create(Vector3 origin, Vector3 facing,
                ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening scene, bool lightning,
                bool radiant = false) {
            GameObject root = new GameObject("DALVEVIK awakening light");
            root.transform.SetPositionAndRotation(origin, RoR2.Util.QuaternionSafeLookRotation(facing));
            DALVEVIKAwakeningLight light = root.AddComponent<DALVEVIKAwakeningLight>();
            // These fields are set before Initialize because it branches on lightning and radiant;
            // scene must also be set, since camera placement is delegated to it.
            light.scene = scene; light.lightning = lightning; light.radiant = radiant; light.Initialize();
            Destroy(root, 3.22f);
            return light;
        }

        public void GetCameraState(RoR2.CameraRigController rig, ref CameraState state)
            => scene.GetCameraState(ref state);
        public bool IsUserLookAllowed(RoR2.CameraRigController rig) => false;
        public bool IsUserControlAllowed(RoR2.CameraRigController rig) => false;
        public bool IsHudAllowed(RoR2.CameraRigController rig) => true;

        void Initialize() {
            PrepareArt(); properties = new MaterialPropertyBlock();
            core = Cards("White beam", columnMaterial);
            glow = Cards("Tall light halo", columnMaterial);
            // Lightning wins over radiant, and the flame is built only when neither flag is set.
            if (lightning) {
                forks = new LightningChannel[7];
                for (int i = 0; i < forks.Length; i++)
                    forks[i] = new LightningChannel(transform, 19, false, false, false);
            } else if (radiant) {
                solarRing = DALVEVIKRadiance.Strip(transform, "Awakening solar ring", 64, true);
            } else CreateFlame();
            // The light sits 1.8 units up the column: electric-colored for lightning, pale gold
            // for the ring or the flame.
            lightSource = DALVEVIKLightning.AddLight(transform, 10f);
            lightSource.transform.localPosition = Vector3.up * 1.8f;
            lightSource.color = lightning ? DALVEVIKLightning.Electric : PaleGold;
            // Applies the age-zero state at once, so the cards, accent and light start from what
            // Sample gives at time zero rather than from their defaults.
            Sample(0f);
        }

        void CreateFlame() {
            DALVEVIKFireArt.Prepare();
            GameObject root = new GameObject("Fire at the foot of the beam");
            root.transform.SetParent(transform, false);
            root.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            flame = DALVEVIKBlazeAppearance.AddFlame(root, 0.78f, 0f, 1.9f, false, DALVEVIKFireArt.Flame);
            var shape = flame.shape; shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radiusThickness = 0.67f;
            var main = flame.main; main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.62f);
            main.startColor = Color.white;
            DALVEVIKFireArt.AnimateFlame(flame, 1.32f);
            DALVEVIKFireArt.Cool(flame, Color.white, new Color(0.8f, 0.37f, 0.19f), 0.84f);
        }

        /// <summary>
        /// The beam reveals between ages 0.14 and 0.47 and fades between 1.18 and 1.96. flash,
        /// which drives the narrow core, dies sooner, between 1.29 and 1.63. wander adds two fast
        /// sine ripples, keeping that factor within 1 ± 0.092.
        /// </summary>
        internal void Sample(float age) {
            float reveal = ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(0.14f, 0.47f, age);
            float fade = 1f - ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(1.18f, 1.96f, age);
            float strength = reveal * fade;
            float flash = reveal * (1f - ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(1.29f, 1.63f, age));
            float wander = 1f + 0.055f * Mathf.Sin(age * 51f) + 0.037f * Mathf.Sin(age * 91f);
            // The core width runs from 0.04 to 0.9 with flash, and the card mesh spans -1 to 1
            // across, so at full flash the core is 1.8 wide and 10.5 tall.
            SetCards(core, Mathf.Lerp(0.04f, 0.9f, flash), 10.5f,
                new Color(lightning ? 0.89f : 1f, 0.98f, lightning ? 1f : 0.87f, 0.88f * flash));
            // The glow follows strength instead of flash, so it outlasts the core and is wider and
            // taller.
            SetCards(glow, Mathf.Lerp(0.1f, 1.54f, strength) * wander, 12.8f,
                lightning ? new Color(0.22f, 0.61f, 1f, strength * 0.45f)
                          : new Color(1f, 0.74f, 0.34f, strength * 0.45f));
            // lift spreads the ring, flame or ground forks outward between ages 0.43 and 1.45.
            float lift = ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(0.43f, 1.45f, age);
            if (lightning) DrawForks(age, strength, lift);
            else if (solarRing) {
                DALVEVIKRadiance.Paint(solarRing, DALVEVIKRadiance.WhiteGold, strength, 0.14f * strength);
                // The ring grows from radius 0.35 to 2.85 and rises from 0.09 to 0.31 as lift goes
                // from 0 to 1, with its points spaced evenly round a full circle.
                float radius = 0.35f + 2.5f * lift;
                for (int i = 0; i < solarRing.positionCount; i++) {
                    float angle = i * Mathf.PI * 2f / solarRing.positionCount;
                    solarRing.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius,
                        0.09f + 0.22f * lift, Mathf.Sin(angle) * radius));
                }
            } else if (flame) {
                var shape = flame.shape; shape.radius = 0.25f + lift * 1.4f;
                // The flame base widens from 0.25 to 1.65 while its rate thins: at full strength
                // and full lift it emits 118 × 0.31 ≈ 36.6 particles per second instead of 118.
                var emission = flame.emission; emission.rateOverTime = 118f * strength * (1f - lift * 0.69f);
            }
            // The light is switched off once strength is negligible rather than left at near-zero
            // intensity.
            lightSource.enabled = strength > 0.004f;
            lightSource.intensity = 17f * strength * wander;
        }

        /// <summary>
        /// pulse carries Sample's lift. phase steps 22 times per second and seeds every fork, so
        /// bolt shapes change in discrete jumps.
        /// </summary>
        void DrawForks(float age, float strength, float pulse) {
            int phase = (int)(age * 22f);
            for (int i = 0; i < forks.Length; i++) {
                float angle = i * 2.399963f; // golden-angle spread around the source.
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Forks 0 to 2 start 12, 13.5 and 15 units up and end beside the base at radius
                // 0.34, falling into the column. Forks 3 to 6 start low and run out along the
                // ground: fork 3 goes from radius 1.44 and height 2.56 to radius 2.1 at lift 0, or
                // 3.8 at lift 1.
                Vector3 from = outward * (0.48f + i * 0.32f)
                    + Vector3.up * (i < 3 ? 12f + 1.5f * i : 1.3f + i * 0.42f);
                Vector3 to = i < 3
                    ? outward * 0.34f + Vector3.up * (0.58f + i * 0.4f)
                    : outward * (2.1f + pulse * 1.7f) + Vector3.up * 0.12f;
                forks[i].Draw(from, to, i < 3 ? 0.57f : 0.36f, i < 3 ? 0.15f : 0.062f,
                    strength * (0.58f + 0.42f * DALVEVIKLightning.Jitter(phase + i)), phase + i * 37, 1f);
            }
            // cracked limits the thunder sound to one play per instance, the first time age
            // reaches 0.29.
            if (!cracked && age >= 0.29f) { cracked = true; DALVEVIKLightningSound.Play(transform, true, 0.72f); }
        }

        /// <summary>
        /// Each card is a child using the shared mesh and material with shadows off; its
        /// per-instance tint and size come only from SetCards.
        /// </summary>
        MeshRenderer Cards(string label, Material material) {
            GameObject child = new GameObject(label);
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = crossedCards;
            var rendered = child.AddComponent<MeshRenderer>();
            rendered.sharedMaterial = material;
            rendered.shadowCastingMode = ShadowCastingMode.Off;
            rendered.receiveShadows = false;
            return rendered;
        }

        void SetCards(MeshRenderer renderer, float width, float height, Color color) {
            // A hidden card returns early, so its scale and tint keep their last visible values
            // until alpha rises again.
            renderer.enabled = color.a > 0.003f;
            if (!renderer.enabled) return;
            // Width scales both horizontal axes so the vanes at every angle stay equal; height
            // scales the one-unit-tall mesh directly.
            renderer.transform.localScale = new Vector3(width, height, width);
            properties.SetColor(Tint, color); renderer.SetPropertyBlock(properties);
        }

        // Four vane sheets, 45 degrees apart, each the same light-to-transparent column.
        static void PrepareArt() {
            // The mesh doubles as the built-once flag, and the material is made in the same pass.
            if (crossedCards) return;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            Texture2D gradient = new Texture2D(96, 64, TextureFormat.RGBA32, false) {
                name = "Awakening beam gradient", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            Color32[] pixels = new Color32[96 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 96; x++) {
                // width is the distance from the texture's centre column, 0 in the middle to about
                // 0.99 at the edges. Alpha falls off as (1 - width)^1.8: x = 47 gives about 0.98,
                // x = 0 about 0.0003. Vertically it fades in over the bottom 3.5% and out over the
                // top 15%.
                float width = Mathf.Abs((x + 0.5f) / 48f - 1f);
                float height = y / 63f;
                float value = Mathf.Pow(1f - width, 1.8f)
                    * ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(0.0f, 0.035f, height)
                    * (1f - ObbeZo.Survivors.DALVEVIK.SkillStates.IgnitionAwakening.Smooth(0.85f, 1f, height));
                // RGB stays white and only alpha carries the gradient, leaving hue to the _Color
                // tint.
                pixels[y * 96 + x] = new Color(1, 1, 1, value);
            }
            // Uploaded without mipmaps and marked non-readable, so the CPU copy of the pixels is
            // dropped.
            gradient.SetPixels32(pixels); gradient.Apply(false, true);
            columnMaterial = new Material(shader) { name = "Awakening light column", mainTexture = gradient };
            Vector3[] vertices = new Vector3[16]; Vector2[] uvs = new Vector2[16];
            int[] triangles = new int[24]; Color32[] colors = new Color32[16];
            for (int card = 0; card < 4; card++) {
                // Cards are turned 0, 45, 90 and 135 degrees about up. Each is two units wide,
                // from -side to side, and one unit tall, with its bottom at the pivot.
                Vector3 side = Quaternion.AngleAxis(card * 45f, Vector3.up) * Vector3.right;
                int a = card * 4;
                vertices[a] = -side; vertices[a + 1] = side;
                vertices[a + 2] = -side + Vector3.up; vertices[a + 3] = side + Vector3.up;
                uvs[a] = Vector2.zero; uvs[a + 1] = Vector2.right; uvs[a + 2] = Vector2.up; uvs[a + 3] = Vector2.one;
                for (int i = 0; i < 4; i++) colors[a + i] = Color.white;
                int t = card * 6; triangles[t] = a; triangles[t + 1] = a + 2; triangles[t + 2] = a + 1;
                triangles[t + 3] = a + 1; triangles[t + 4] = a + 2; triangles[t + 5] = a + 3;
            }
            crossedCards = new Mesh { name = "Awakening beam vanes", vertices = vertices, uv = uvs,
                colors32 = colors, triangles = triangles };
            // Passing true marks the mesh non-readable, so its vertex data can't be changed from
            // script afterwards.
            crossedCards.RecalculateBounds(); crossedCards.UploadMeshData(true);
        }
    }
}
