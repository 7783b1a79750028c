/*
 * Spawns short networked lightning effects of four kinds (a bolt between two points, a branching
 * discharge, a ground impact burst and a timed dome) and redraws them every frame with line
 * renderers. Static helpers pack the kind, endpoints and size into EffectData and spawn one shared
 * prefab from the server. Each instance reads that data back in Start, builds its LightningChannel
 * objects, a light, optional sparks and a sound, then redraws in Update until its lifetime ends.
 * LightningChannel turns a Bézier curve plus hash-driven noise into a core line and a wider glow
 * line. DALVEVIKLightningSound synthesizes PCM audio and pauses it while time is stopped.
 */
using System;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>
    /// One instance exists per spawned effect and keeps its per-effect state in instance fields;
    /// the prefab and the two line materials are statics created once.
    /// </summary>
    internal sealed class DALVEVIKLightning : MonoBehaviour
    {
        /// <summary>
        /// Electric tints the flash light, the spark colors and both line layers; Corona only mixes
        /// into the glow color.
        /// </summary>
        internal static readonly Color Electric = new Color(0.23f, 0.66f, 1f);
        internal static readonly Color Corona = new Color(0.45f, 0.4f, 1f);
        /// <summary>
        /// A discharge draws one main channel, six branches and one fork off every even branch: 1 +
        /// 6 + 3 = 10, the channel count Start allocates for it.
        /// </summary>
        private const int DischargeBranches = 6;
        private const int DischargeForks = 3;

        /// <summary>
        /// Built by Register; while it is null, Spawn does nothing.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// stroke and glow are created together on the first LineMaterial call, and stroke alone
        /// serves as the check for both.
        /// </summary>
        private static Material stroke;
        private static Material glow;

        /// <summary>
        /// Values travel in EffectData.genericUInt, so this order must not change.
        /// </summary>
        private enum Pattern : uint { Bolt, Impact, Dome, Discharge }

        /// <summary>
        /// Index 0 is the main channel, and Bolt and Discharge start their branches at points
        /// sampled along it.
        /// </summary>
        private LightningChannel[] channels;
        private EffectData data;
        private Pattern pattern;
        private Light flash;
        /// <summary>
        /// age counts seconds since Start, life is the lifetime chosen by pattern, and size is the
        /// clamped EffectData scale.
        /// </summary>
        private float age, size, life;
        /// <summary>
        /// Derived only from the two endpoints, so every client draws the same discharge shape and
        /// it stays fixed for the whole effect.
        /// </summary>
        private int dischargeSeed;

        /// <summary>
        /// Builds a template in code, clones it into a registered prefab, destroys the template and
        /// adds an EffectDef for the clone. applyScale stays off because scale carries a width or
        /// radius that Start reads, not a transform scale.
        /// </summary>
        internal static void Register()
        {
            GameObject template = new GameObject("DALVEVIK lightning template");
            EffectComponent effect = template.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.positionAtReferencedTransform = false;
            VFXAttributes vfx = template.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.High;
            vfx.DoNotPool = true;
            template.AddComponent<DALVEVIKLightning>();
            prefab = PrefabAPI.InstantiateClone(template, "DALVEVIKLightningEffect", false);
            UnityEngine.Object.Destroy(template);
            Modules.Content.CreateAndAddEffectDef(prefab);
        }

        internal static void Bolt(Vector3 origin, Vector3 end, float width = 1f)
        {
            // start carries the far endpoint; the draw methods convert it into local space and
            // draw from the object's own position.
            Spawn(new EffectData { origin = origin, start = end, genericUInt = (uint)Pattern.Bolt, scale = width });
        }

        internal static void Discharge(Vector3 origin, Vector3 end, float width)
        {
            Spawn(new EffectData { origin = origin, start = end, genericUInt = (uint)Pattern.Discharge, scale = width });
        }

        internal static void Impact(Vector3 position, float radius)
        {
            // Only origin is set; the radius travels in scale and is clamped to 0.15–160 in Start.
            Spawn(new EffectData { origin = position, genericUInt = (uint)Pattern.Impact, scale = radius });
        }

        internal static void Dome(Vector3 position)
        {
            // Here scale only feeds size, which sets the flash light; DrawDome gets its radius
            // from FireDomeField using the same base radius.
            Spawn(new EffectData { origin = position, genericUInt = (uint)Pattern.Dome, scale = DALVEVIKStaticValues.fireDomeRadius });
        }

        private static void Spawn(EffectData effect)
        {
            // Spawns only on the server with transmit set, so the effect reaches clients through
            // the network; calls on a client or before Register are ignored.
            if (prefab && NetworkServer.active) EffectManager.SpawnEffect(prefab, effect, true);
        }

        /// <summary>
        /// Sets everything up once from the EffectComponent's data and draws the first frame, so
        /// the effect is visible before the first Update. Example: Impact gets a life of 0.74 s and
        /// 9 channels of 13 points each.
        /// </summary>
        private void Start()
        {
            data = GetComponent<EffectComponent>().effectData;
            pattern = (Pattern)data.genericUInt;
            size = Mathf.Clamp(data.scale, 0.15f, 160f);
            bool discharge = pattern == Pattern.Discharge;
            bool dome = pattern == Pattern.Dome || pattern == Pattern.Impact;
            life = pattern == Pattern.Dome ? DALVEVIKStaticValues.fireDomeDuration : pattern == Pattern.Impact ? 0.74f : discharge ? 0.47f : 0.43f;
            // Bolt's 7 channels are one main channel and six branches; Discharge's 10 add three
            // forks.
            int branches = pattern == Pattern.Dome ? 12 : pattern == Pattern.Impact ? 9 : discharge ? 10 : 7;
            channels = new LightningChannel[branches];
            for (int i = 0; i < branches; i++)
            {
                // The first channel gets more points (65 for Discharge, 25 otherwise) because
                // branches sample positions along it; each branch gets 13. Only Discharge uses the
                // sharp style.
                channels[i] = new LightningChannel(transform, i == 0 ? discharge ? 65 : 25 : 13,
                    false, discharge);
            }
            // The light's range grows with size but is capped at 60: size 4 gives 4 × 2.1 + 6 =
            // 14.4.
            flash = AddLight(transform, Mathf.Min(size * 2.1f + 6f, 60f));
            if (discharge)
            {
                // The rounded dot products of both endpoints are XORed, so the seed depends only
                // on positions that every client receives.
                dischargeSeed = Mathf.RoundToInt(Vector3.Dot(data.origin, new Vector3(39f, 29f, 71f)))
                    ^ Mathf.RoundToInt(Vector3.Dot(data.start, new Vector3(101f, 17f, 53f)));
                // Discharge sprays sparks toward its far end, Impact and Dome spray radially, and
                // Bolt gets none.
                EmitSparks((data.start - data.origin).normalized);
            }
            else if (dome) EmitSparks(Vector3.zero);
            // Dome and Impact use the heavy sound at a fixed volume. Bolt and Discharge scale with
            // size, and Play clamps the result to at most 1: a bolt of width 2 asks for 0.62.
            DALVEVIKLightningSound.Play(transform, dome, pattern == Pattern.Dome ? 0.78f
                : pattern == Pattern.Impact ? 0.68f : size * (discharge ? 0.58f : 0.31f));
            Draw();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The return skips drawing into an object that is already queued for destruction.
            if (age >= life) { Destroy(gameObject); return; }
            Draw();
        }

        private void Draw()
        {
            // epoch advances 21 times a second, so patterns that seed with it reshape at that rate
            // (age 0.1 gives epoch 2). Discharge and Dome ignore pulse.
            float pulse = Restrike(age);
            int epoch = Mathf.FloorToInt(age * 21f);
            if (pattern == Pattern.Discharge) DrawDischarge();
            else if (pattern == Pattern.Bolt) DrawBolt(epoch, pulse);
            else if (pattern == Pattern.Impact) DrawImpact(epoch, pulse);
            else DrawDome(epoch);
            // The flash decays as e^(-18·age) from a peak capped at 8: size 2 gives 3.4 at age 0
            // and about 0.56 at 0.1 s.
            flash.intensity = Mathf.Min(8f, size * 0.8f + 1.8f) * Mathf.Exp(-age * 18f);
        }

        /// <summary>
        /// Every seed comes from dischargeSeed, never from age, so the shape stays fixed and only
        /// power, fade and flicker animate it.
        /// </summary>
        private void DrawDischarge()
        {
            Vector3 target = transform.InverseTransformPoint(data.start);
            float length = target.magnitude;
            // Draws nothing when the endpoints nearly coincide, which also avoids dividing by a
            // near-zero length.
            if (length < 0.05f) return;
            Vector3 axis = target / length;
            // The reference vector switches to forward when the axis is nearly vertical, so the
            // cross product cannot collapse; side and up then span the plane perpendicular to the
            // axis.
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 up = Vector3.Cross(axis, side);
            // Example: a length of 20 gives 2.6 before multiplying by size; the clamp keeps very
            // short or very long strikes within 0.2–3.8.
            float spread = Mathf.Clamp(length * 0.13f, 0.2f, 3.8f) * size;

            // A four-stage cold-cathode frame: a broad forward/back precursor, one leader hesitation,
            // the luminous return-stroke center, then a faster faint dart. Deterministic per target.
            float fade = Mathf.Lerp(0.57f, 1f, Mathf.Clamp01(age / 0.052f));
            // At age 0.086 the decay term is about 0.23 and the first bump adds 0.61, for about
            // 0.84; the second bump peaks at 0.174 s.
            float power = Mathf.Clamp01(Mathf.Exp(-age * 17f) + 0.61f * ReturnStroke(age, 0.086f, 0.02f)
                + 0.31f * ReturnStroke(age, 0.174f, 0.033f));
            float flicker = 0.88f + 0.12f * Mathf.Cos(age * 59f);
            int frame = dischargeSeed;

            // The core widens from 0.1 to 0.16 as the length goes from 0 to 50, then scales with
            // size.
            float coreWidth = Mathf.Lerp(0.1f, 0.16f, Mathf.Clamp01(length / 50f)) * size;
            channels[0].Draw(Vector3.zero, target, spread * flicker, coreWidth,
                power, frame, fade);

            for (int i = 1; i <= DischargeBranches; i++)
            {
                // Branch starts run from about 0.07 to 0.73 along the main channel (0.07 + 5 ×
                // 0.132), each nudged forward by up to 0.035.
                float fraction = 0.07f + (i - 1) * 0.132f + Jitter(frame + i * 11) * 0.035f;
                Vector3 start = channels[0].Point(fraction);
                // Each branch turns by a fixed step plus jitter, so the branches spread around the
                // axis instead of stacking on one side.
                float theta = i * 2.399963f + Jitter(frame + i * 31) * 0.58f;
                Vector3 lateral = side * Mathf.Cos(theta) + up * Mathf.Sin(theta);
                // A branch reaches 9.5–21% of the strike length ahead, capped at 15 units.
                float reach = Mathf.Min(length * Mathf.Lerp(0.095f, 0.21f, Jitter(frame + i * 47)), 15f);
                Vector3 end = start + axis * reach + lateral * spread * Mathf.Lerp(0.64f, 1.37f, Jitter(frame + i * 67));
                // A branch stays hidden until fade passes its start fraction and is fully shown
                // 0.25 later: fraction 0.6 appears at fade 0.6 and is complete at 0.85.
                float reveal = Mathf.Clamp01((fade - fraction) * 4f);
                float branchPower = power * Mathf.Lerp(0.53f, 0.78f, Jitter(frame + i * 89));
                channels[i].Draw(start, end, spread * 0.45f * flicker,
                    coreWidth * 0.43f, branchPower, frame + i * 131, reveal);

                // Forks on branches 2, 4 and 6 use channels 7, 8 and 9.
                if (i % 2 == 0)
                {
                    // Read after channels[i].Draw so it samples this frame's branch shape.
                    Vector3 fork = channels[i].Point(0.54f);
                    // Crossing the axis with the branch's lateral direction bends the fork out of
                    // the branch's own plane.
                    Vector3 forkEnd = fork + (end - start) * 0.46f + Vector3.Cross(axis, lateral) * spread * 0.39f;
                    channels[DischargeBranches + i / 2].Draw(fork, forkEnd, spread * 0.24f,
                        coreWidth * 0.23f, branchPower * 0.62f, frame + i * 173,
                        Mathf.InverseLerp(0.54f, 0.9f, reveal));
                }
            }
        }

        /// <summary>
        /// A Gaussian bump that equals 1 at center and about 0.37 one width away.
        /// </summary>
        private static float ReturnStroke(float time, float center, float width)
        {
            float offset = (time - center) / width;
            return Mathf.Exp(-offset * offset);
        }

        /// <summary>
        /// The bolt's seeds include epoch, so it reshapes about 21 times a second, and its
        /// brightness follows Restrike.
        /// </summary>
        private void DrawBolt(int epoch, float pulse)
        {
            Vector3 target = transform.InverseTransformPoint(data.start);
            float length = target.magnitude;
            if (length < 0.05f) return;
            Vector3 axis = target / length;
            // One lateral basis shared by every branch keeps their origins, tips and random points in
            // one plane instead of drawing random chords through the sky.
            Vector3 lateral = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 plane = Vector3.Cross(lateral, axis);
            // Spread is capped at 2.2 before scaling, so long bolts do not swing too far sideways.
            float spread = Mathf.Min(length * 0.12f, 2.2f) * size;
            channels[0].Draw(Vector3.zero, target, spread * 0.52f, (0.09f + length * 0.0021f) * size, pulse, epoch + 17);
            for (int i = 1; i < channels.Length; i++)
            {
                // With seven channels, the branches start 0.1 to 0.7 along the main channel; Point
                // clamps any fraction past 1.
                float fraction = 0.1f + (i - 1) * 0.12f;
                Vector3 start = channels[0].Point(fraction);
                Vector3 side = lateral * Mathf.Sin(i * 2.4f) + plane * Mathf.Cos(i * 2.4f);
                // Each tip lies farther along the axis than its start, capped at 0.98 of the
                // length, and later branches are pushed farther sideways.
                Vector3 end = Vector3.Lerp(Vector3.zero, target, Mathf.Min(0.98f, fraction + 0.16f + 0.02f * i))
                    + side * spread * (1.1f + i * 0.19f);
                channels[i].Draw(start, end, spread * 0.48f, 0.038f * size,
                    pulse * (0.62f + 0.26f * Jitter(i * 41 + epoch)), i * 91 + epoch);
            }
        }

        /// <summary>
        /// Channels radiate from just above the origin at evenly spaced, jittered angles. Their
        /// reach grows from 32% to 100% as 1 − e^(-12·age) approaches 1, and every third channel
        /// rises higher. Angles and reach do not use epoch, so only the wiggle reshuffles.
        /// </summary>
        private void DrawImpact(int epoch, float pulse)
        {
            float expansion = Mathf.Lerp(0.32f, 1f, 1f - Mathf.Exp(-age * 12f));
            for (int i = 0; i < channels.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / channels.Length + Jitter(31 + i) * 0.5f;
                float reach = size * expansion * Mathf.Lerp(0.46f, 1.02f, Jitter(i * 71));
                Vector3 end = new Vector3(Mathf.Cos(angle) * reach, i % 3 == 0 ? reach * 0.42f : 0.15f,
                    Mathf.Sin(angle) * reach);
                channels[i].Draw(Vector3.up * 0.18f, end, reach * 0.27f, Mathf.Clamp(reach * 0.047f, 0.045f, 0.34f),
                    pulse * Mathf.Lerp(0.68f, 1f, Jitter(i + epoch)), i * 73 + epoch);
            }
        }

        /// <summary>
        /// Each channel is an arc from near the ground ring up to close to the dome's top. The
        /// control points lie on the dome's surface and are spaced evenly around it.
        /// </summary>
        private void DrawDome(int epoch)
        {
            // Matches the scale Dome() sends.
            float radius = FireDomeField.RadiusAt(age, DALVEVIKStaticValues.fireDomeRadius);
            // The effect fades out over the last 0.4 s of life, and its base alpha falls from 0.72
            // to 0.28 over the first 2 s.
            float alpha = Mathf.Clamp01((life - age) * 2.5f) * Mathf.Lerp(0.72f, 0.28f, Mathf.Clamp01(age * 0.5f));
            for (int i = 0; i < channels.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / channels.Length;
                Vector3 horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 a = horizontal * radius * 0.99f + Vector3.up * 0.12f;
                Vector3 b = (horizontal * 0.87f + Vector3.up * 0.49f) * radius;
                Vector3 c = (horizontal * 0.47f + Vector3.up * 0.87f) * radius;
                Vector3 d = (Vector3.up + horizontal * 0.04f) * radius;
                float flicker = 0.45f + 0.55f * Jitter(epoch * 43 + i);
                // Here spread scales with the radius while the width stays fixed at 0.12.
                channels[i].DrawCurve(a, b, c, d, radius * 0.056f,
                    0.12f, alpha * flicker, epoch * 13 + i * 71);
            }
        }

        /// <summary>
        /// Emission is turned off and a fixed burst is emitted by hand, so nothing spawns
        /// afterwards. A zero direction means a radial burst. Because the system is a child of this
        /// object, it is destroyed with the effect.
        /// </summary>
        private void EmitSparks(Vector3 direction)
        {
            bool directional = direction != Vector3.zero;
            DALVEVIKFireArt.Prepare();
            GameObject effect = new GameObject("Short-lived discharge sparks");
            effect.transform.SetParent(transform, false);
            ParticleSystem sparks = DALVEVIKBlazeAppearance.AddFlame(effect, 0.15f, 0f, 1.2f, false,
                DALVEVIKFireArt.Spark);
            ParticleSystem.MainModule main = sparks.main;
            main.gravityModifier = 0.55f;
            ParticleSystemRenderer renderer = sparks.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.25f;
            renderer.velocityScale = 0.045f;
            ParticleSystem.EmissionModule emission = sparks.emission;
            emission.enabled = false;
            DALVEVIKFireArt.Cool(sparks, Color.white, Electric, 0.95f);

            // A directional spray uses 16 sparks and a radial one uses 28.
            int count = directional ? 16 : 28;
            for (int i = 0; i < count; i++)
            {
                float theta = i * 2.399963f;
                // The upward component is always 0.16–0.9, so every spark starts rising. The seeds
                // depend only on i, so every burst looks the same.
                Vector3 burst = new Vector3(Mathf.Cos(theta), Mathf.Lerp(0.16f, 0.9f, Jitter(i * 5)),
                    Mathf.Sin(theta));
                // Weighting direction by 1.8 against the burst makes the sparks lean toward the
                // target while still fanning out.
                Vector3 velocity = directional ? (direction * 1.8f + burst).normalized : burst;
                sparks.Emit(new ParticleSystem.EmitParams {
                    position = transform.position + burst * (directional ? 0.06f
                        : Mathf.Min(size * 0.17f, 2.6f)),
                    velocity = velocity * Mathf.Lerp(4f, 16f, Jitter(i + 108)),
                    startLifetime = Mathf.Lerp(0.18f, directional ? 0.38f : 0.59f, Jitter(i + 157)),
                    startSize = Mathf.Lerp(0.05f, directional ? 0.11f : 0.19f, Jitter(i + 217)),
                    startColor = Color.white
                }, 1);
            }
        }

        /// <summary>
        /// A decaying envelope times a flicker: |cos|^5 stays near 0 for most of each cycle and
        /// spikes to 1, so the output swings between 42% and 100% of e^(-7.2t). At t = 0 it is 1.
        /// </summary>
        internal static float Restrike(float time)
        {
            return Mathf.Exp(-time * 7.2f) * (0.42f + 0.58f * Mathf.Pow(Mathf.Abs(Mathf.Cos(time * 59f)), 5f));
        }

        /// <summary>
        /// Hashes any int, negatives included, to a value in [0, 1], and the same input always
        /// gives the same output. This lets every client derive identical shapes from shared seeds.
        /// unchecked keeps the arithmetic wrapping even under overflow checking.
        /// </summary>
        internal static float Jitter(int cell)
        {
            unchecked
            {
                uint x = (uint)cell + 2654435769u;
                x ^= x >> 16;
                x *= 2146121005u;
                x ^= x >> 15;
                x *= 2221713035u;
                x ^= x >> 16;
                // The low 24 bits divided by 2^24 − 1 give a result from 0 to 1 inclusive.
                return (x & 0x00FFFFFFu) / 16777215f;
            }
        }

        /// <summary>
        /// The light starts at intensity 0 and stays dark until Draw sets it; it casts no shadows.
        /// </summary>
        internal static Light AddLight(Transform parent, float range)
        {
            Light light = new GameObject("Electric flash").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.transform.localPosition = Vector3.up * 0.35f;
            light.color = Electric;
            light.range = range;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Creates both materials on the first call. soft returns the corona material and false
        /// returns the plain stroke.
        /// </summary>
        internal static Material LineMaterial(bool soft)
        {
            if (!stroke)
            {
                // Falls back to a second shader if the first is not found.
                Shader sprite = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                Shader additive = Shader.Find("Legacy Shaders/Particles/Additive");
                stroke = new Material(sprite) { name = "DALVEVIK electric channel core" };
                // A 4×32 texture whose alpha varies along its rows, which map across the line's
                // width; the columns are identical.
                Texture2D corona = new Texture2D(4, 32, TextureFormat.RGBA32, false)
                {
                    name = "Lightning corona falloff",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                Color32[] pixels = new Color32[128];
                for (int row = 0; row < 32; row++)
                {
                    // Row 0 gives about 0.03, rows 15 and 16 about 0.97, and the power of 1.65
                    // narrows the bright band.
                    float edge = 1f - Mathf.Abs((row + 0.5f) / 16f - 1f);
                    float alpha = Mathf.Pow(Mathf.Clamp01(edge), 1.65f);
                    for (int column = 0; column < 4; column++) pixels[row * 4 + column] = new Color(1f, 1f, 1f, alpha);
                }
                corona.SetPixels32(pixels);
                // Skips mipmaps and drops the CPU-side copy once the texture is uploaded.
                corona.Apply(false, true);
                // The additive shader is used only when it was found and is supported; otherwise
                // the sprite shader is used.
                glow = new Material(additive != null && additive.isSupported ? additive : sprite)
                { name = "DALVEVIK electric corona", mainTexture = corona };
                if (glow.HasProperty("_TintColor")) glow.SetColor("_TintColor", Color.white);
            }
            return soft ? glow : stroke;
        }
    }

    // Finite electrical channel drawn as a line, never a cone.
    internal sealed class LightningChannel
    {
        /// <summary>
        /// core and glow follow the same points; glow uses the soft material at 3.6× the width.
        /// </summary>
        private readonly LineRenderer core;
        private readonly LineRenderer glow;
        /// <summary>
        /// The buffer is reused on every draw, so Point returns the shape from this channel's
        /// latest Draw.
        /// </summary>
        private readonly Vector3[] points;
        private readonly bool sharp;

        /// <summary>
        /// Both layers become children of parent; with world false, points are local to it,
        /// matching the effects drawing from Vector3.zero.
        /// </summary>
        internal LightningChannel(Transform parent, int numberOfPoints, bool world, bool sharp = false, bool inFrontOfStorm = false)
        {
            this.sharp = sharp;
            points = new Vector3[numberOfPoints];
            glow = Layer(parent, "Ionized air", true, numberOfPoints, world);
            core = Layer(parent, "Lightning core", false, numberOfPoints, world);
            if (inFrontOfStorm)
            {
                glow.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(glow.sharedMaterial);
                core.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(core.sharedMaterial);
            }
        }

        /// <summary>
        /// Interpolates by point index, not by arc length. The fraction is clamped and the index
        /// capped so index + 1 stays in range, which needs at least two points. Example: 13 points
        /// at 0.5 give scaled 6, exactly points[6].
        /// </summary>
        internal Vector3 Point(float fraction)
        {
            float scaled = Mathf.Clamp01(fraction) * (points.Length - 1);
            int index = Mathf.Min(Mathf.FloorToInt(scaled), points.Length - 2);
            return Vector3.LerpUnclamped(points[index], points[index + 1], scaled - index);
        }

        /// <summary>
        /// Control points at one and two thirds make the cubic Bézier a straight line before noise
        /// is added.
        /// </summary>
        internal void Draw(Vector3 from, Vector3 to, float spread, float width, float power, int seed, float reveal = 1f)
        {
            Vector3 middle = (to - from) / 3f;
            DrawCurve(from, from + middle, to - middle, to, spread, width, power, seed, reveal);
        }

        /// <summary>
        /// Samples a cubic Bézier into points and offsets each sample in two directions
        /// perpendicular to a→d. A sine taper scales the offsets to zero at both ends, so the line
        /// starts and ends on a and d. It then uploads a full or partial line and sets widths and
        /// colors from power.
        /// </summary>
        internal void DrawCurve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float spread, float width, float power, int seed, float reveal = 1f)
        {
            Vector3 axis = (d - a).normalized;
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.92f ? Vector3.forward : Vector3.up).normalized;
            Vector3 plane = Vector3.Cross(side, axis);
            for (int i = 0; i < points.Length; i++)
            {
                float fraction = i / (points.Length - 1f);
                float inverse = 1f - fraction;
                float taper = Mathf.Clamp01(Mathf.Sin(fraction * Mathf.PI));
                // Low-frequency noise gives the broad sideways wander, higher frequencies add
                // detail, and lift also adds an unsmoothed per-point jitter.
                float sideways = Noise(fraction * 5f, seed * 103) * 1.08f;
                float lift = Noise(fraction * 17f, seed * 79) * 0.61f + (DALVEVIKLightning.Jitter(seed * 67 + i) - 0.5f) * 0.18f;
                float depth = Noise(fraction * 8f, seed * 97) * 0.72f + Noise(fraction * 21f, seed * 83) * 0.31f;
                if (sharp)
                {
                    // Empress-style cold-cathode filaments are close to straight, slightly notched between
                    // long command transitions, and split sparsely rather than wobbling over a weak climb.
                    taper = Mathf.Sqrt(taper);
                    lift += Noise(fraction * 35f, seed * 89) * 0.38f;
                    depth += Noise(fraction * 32f, seed * 73) * 0.36f;
                }
                Vector3 curve = a * (inverse * inverse * inverse) + b * (3f * inverse * inverse * fraction)
                    + c * (3f * inverse * fraction * fraction) + d * (fraction * fraction * fraction);
                points[i] = curve + (side * (sideways + lift) + plane * depth) * (taper * spread);
            }

            // A partial reveal of 13 points at 0.5 shows ceil(6) + 1 = 7 points, the last replaced
            // by Point(0.5), so the tip lands exactly at the reveal fraction.
            int visible = reveal >= 1f ? points.Length
                : Mathf.CeilToInt(reveal * (points.Length - 1)) + 1;
            // A reveal of zero or less hides both lines by setting zero positions before the early
            // return.
            core.positionCount = glow.positionCount = reveal > 0f ? visible : 0;
            if (reveal <= 0f) return;
            if (visible == points.Length && reveal >= 1f) { core.SetPositions(points); glow.SetPositions(points); }
            else
            {
                for (int i = 0; i < visible - 1; i++) { core.SetPosition(i, points[i]); glow.SetPosition(i, points[i]); }
                Vector3 tip = Point(reveal);
                core.SetPosition(visible - 1, tip);
                glow.SetPosition(visible - 1, tip);
            }
            // The core narrows to 25% at zero power; the glow width ignores power, which only sets
            // its alpha.
            core.widthMultiplier = width * Mathf.Lerp(0.25f, 1f, power);
            glow.widthMultiplier = width * 3.6f;
            Color hot = Color.Lerp(DALVEVIKLightning.Electric, Color.white, 0.87f);
            hot.a = Mathf.Clamp01(power);
            Color aura = Color.Lerp(DALVEVIKLightning.Corona, DALVEVIKLightning.Electric, 0.73f);
            // The glow's alpha is 47% of the core's.
            aura.a = Mathf.Clamp01(power * 0.47f);
            core.startColor = core.endColor = hot;
            glow.startColor = glow.endColor = aura;
        }

        /// <summary>
        /// Value noise: it interpolates between hashed values at neighboring integer cells and
        /// shifts the result to about −0.5..0.5.
        /// </summary>
        private static float Noise(float point, int seed)
        {
            int cell = Mathf.FloorToInt(point);
            return Mathf.LerpUnclamped(DALVEVIKLightning.Jitter(seed + cell * 37), DALVEVIKLightning.Jitter(seed + (cell + 1) * 37),
                point - cell) - 0.5f;
        }

        /// <summary>
        /// The width curve is thin at the start, widest at 12% of the length and down to 18% at the
        /// end; DrawCurve sets the widthMultiplier.
        /// </summary>
        private static LineRenderer Layer(Transform parent, string name, bool soft, int count, bool world)
        {
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            line.useWorldSpace = world;
            line.positionCount = count;
            line.sharedMaterial = DALVEVIKLightning.LineMaterial(soft);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCornerVertices = 1;
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.32f), new Keyframe(0.12f, 1f),
                new Keyframe(0.68f, 0.64f), new Keyframe(1f, 0.18f));
            return line;
        }
    }

    // A synthesized sound placed at the strike; it pauses while the game is paused.
    internal sealed class DALVEVIKLightningSound : MonoBehaviour
    {
        /// <summary>
        /// PCM for each kind is synthesized on first use and cached.
        /// </summary>
        private static short[] crack, thunder;
        /// <summary>
        /// Once set, Play returns immediately from then on.
        /// </summary>
        private static bool unavailable;
        private DALVEVIKVoiceOutput output;
        private bool paused;

        /// <summary>
        /// Uses the nearest local camera's distance, defaulting to 130 when there is none. The
        /// volume is full within 10 and falls smoothly to zero at 130 for heavy sounds or 75 for
        /// light ones. Example: a light sound at 42.5 falls halfway, giving a factor of 0.5.
        /// </summary>
        internal static void Play(Transform anchor, bool heavy, float volume)
        {
            if (unavailable) return;
            float nearest = 130f;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cameraRigController) nearest = Mathf.Min(nearest, Vector3.Distance(user.cameraRigController.transform.position, anchor.position));
            float audible = DALVEVIKVoice.SfxVolume() * Mathf.Clamp01(volume)
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, heavy ? 130f : 75f, nearest)));
            // Sounds too quiet to hear are skipped before any object is created.
            if (audible < 0.01f) return;
            DALVEVIKLightningSound sound = new GameObject("Lightning sound").AddComponent<DALVEVIKLightningSound>();
            sound.transform.position = anchor.position;
            try
            {
                short[] pcm = heavy ? thunder ?? (thunder = Synthesize(true)) : crack ?? (crack = Synthesize(false));
                sound.output = new DALVEVIKVoiceOutput();
                sound.output.Play(pcm, audible);
            }
            catch (Exception exception) when (exception is InvalidOperationException
                                              || exception is System.DllNotFoundException
                                              || exception is EntryPointNotFoundException)
            {
                unavailable = true;
                Log.Warning("DALVEVIK lightning sound unavailable: " + exception.Message);
                UnityEngine.Object.Destroy(sound.gameObject);
            }
        }

        private void Update()
        {
            // The object removes itself once nothing is playing.
            if (output == null || !output.Playing) { UnityEngine.Object.Destroy(gameObject); return; }
            // A time scale near zero counts as paused, and SetPaused is only called when that
            // state changes.
            bool silent = Time.timeScale < 0.001f;
            if (paused != silent) output.SetPaused(paused = silent);
        }

        /// <summary>
        /// Disposes the output whether the sound finished or the object was destroyed another way.
        /// </summary>
        private void OnDestroy() { output?.Dispose(); }

        /// <summary>
        /// Builds 16-bit samples at 32000 per second from seeded white noise, so each kind sounds
        /// the same every time. The crack is fast-decaying noise minus its low-passed copy. The
        /// thunder noise adds a second burst after 0.042 s. The rumble mixes heavily low-passed
        /// noise with a sine whose pitch falls from 107 Hz toward 36 Hz.
        /// </summary>
        private static short[] Synthesize(bool heavy)
        {
            float seconds = heavy ? 1.12f : 0.29f;
            System.Random random = new System.Random(heavy ? 6197 : 713);
            short[] pcm = new short[(int)(32000f * seconds)];
            double smooth = 0d, slow = 0d, rumble = 0d;
            for (int i = 0; i < pcm.Length; i++)
            {
                double t = i / 32000d;
                double white = 2d * random.NextDouble() - 1d;
                smooth += (white - smooth) * 0.0085;
                slow += (white - slow) * 0.12;
                double crackNoise = (white - slow) * Math.Exp(-t * 62d);
                double fork = Math.Max(0d, t - 0.042);
                double thunderNoise = slow * (Math.Exp(-t * 18d) + (t > 0.042 ? Math.Exp(-fork * 44d) * 0.44 : 0d));
                rumble += 2d * Math.PI * (36d + 71d * Math.Exp(-t * 12d)) / 32000d;
                double low = (2.8 * smooth + 0.34 * Math.Sin(rumble)) * Math.Exp(-t * (heavy ? 5.2 : 17d));
                double mix = crackNoise * 0.72 + thunderNoise * 1.28 + low * (heavy ? 1.15 : 0.25);
                // Fades in over about 1.5 ms and out over the last 45 ms, avoiding clicks at the
                // edges.
                double gate = Math.Min(1d, t * 680d) * Math.Min(1d, (seconds - t) * 22d);
                // tanh soft-clips the mix, and scaling to 86% keeps every sample within the short
                // range.
                pcm[i] = (short)(Math.Tanh(mix * 1.8) * gate * 32767 * 0.86);
            }
            return pcm;
        }
    }
}
