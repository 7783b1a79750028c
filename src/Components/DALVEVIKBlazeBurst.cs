/*
 * Builds and plays one-shot fire bursts that run on each client. Register makes two effect
 * prefabs: a general one that reads its style from EffectData.genericUInt, and one fixed to
 * BlueImpact. Spawn sends the general prefab through EffectManager with the Kind packed into
 * genericUInt. Start picks the style, builds flame, smoke and cinder particle layers, and emits
 * every particle at once. It may also add a fading point light and a camera shake. Spawn does
 * nothing until Register has set the prefab.
 */
using ObbeZo.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components;

internal sealed class DALVEVIKBlazeBurst : MonoBehaviour {

    /// <summary>
    /// No member is 0, because a fixedKind of 0 tells Start to read the style from the effect data
    /// instead.
    /// </summary>
    internal enum Kind : uint {
        GroundSlam = 1,
        DashOut = 2,
        DashIn = 3,
        Dome = 4,
        BlueRelease = 5,
        BlueImpact = 6,
        DashWake = 7
    }

    /// <summary>
    /// The general burst prefab, whose style is chosen per spawn.
    /// </summary>
    private static GameObject prefab;
    /// <summary>
    /// Always draws BlueImpact; the blue fireball uses it as its explosion's impact effect.
    /// </summary>
    internal static GameObject blueImpactPrefab;
    /// <summary>
    /// Set per prefab in CreatePrefab; it is 0 on the general prefab.
    /// </summary>
    [SerializeField] private Kind fixedKind;

    private readonly System.Random random = new();
    private Light flare;
    /// <summary>
    /// age accumulates frame time to drive the light's fade; flareStrength is the light's starting
    /// intensity, which the fade scales down.
    /// </summary>
    private float age, flareStrength;

    internal static void Register() {
        // The literal 0 converts to Kind and means "no fixed kind".
        prefab = CreatePrefab("DALVEVIKBlazeFireBurst", 0);
        blueImpactPrefab = CreatePrefab("DALVEVIKBlueFireballImpact", Kind.BlueImpact);
    }

    /// <summary>
    /// Builds a throwaway template, clones it into a prefab without network registration, destroys
    /// the template and registers an EffectDef for the clone.
    /// </summary>
    private static GameObject CreatePrefab(string name, Kind kind) {
        GameObject template = new(name + " template");
        EffectComponent effect = template.AddComponent<EffectComponent>();
        effect.applyScale = false;
        effect.positionAtReferencedTransform = false;
        VFXAttributes attrs = template.AddComponent<VFXAttributes>();
        attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
        attrs.vfxIntensity = VFXAttributes.VFXIntensity.High;
        attrs.DoNotPool = true;
        template.AddComponent<DALVEVIKBlazeBurst>().fixedKind = kind;
        GameObject result = PrefabAPI.InstantiateClone(template, name, false);
        UnityEngine.Object.Destroy(template);
        Content.CreateAndAddEffectDef(result);
        return result;
    }

    internal static void Spawn(Vector3 point, Vector3 forward, float scale, Kind kind) {
        // The final true transmits the effect to clients; scale comes back in Start as the burst
        // size.
        if (prefab) EffectManager.SpawnEffect(prefab, new EffectData {
            origin = point, rotation = Util.QuaternionSafeLookRotation(forward), scale = scale, genericUInt = (uint) kind
        }, true);
    }

    private void Start() {
        DALVEVIKFireArt.Prepare();
        // The destroy timer is set before the early return, so an instance that draws nothing is
        // still removed.
        UnityEngine.Object.Destroy(gameObject, 2.35f);
        if (!DALVEVIKFireArt.Flame) return;
        EffectData data = GetComponent<EffectComponent>().effectData;
        // fixedKind wins, so the blue impact prefab ignores genericUInt.
        Kind style = fixedKind != 0 ? fixedKind : (Kind) data.genericUInt;
        // Worked example: a scale of 0.3 gives size 0.65; BlueImpact always uses 2.75.
        float size = style == Kind.BlueImpact ? 2.75f : Mathf.Max(0.65f, data.scale);
        bool ground = style is Kind.GroundSlam or Kind.Dome;
        bool blue = style is Kind.BlueRelease or Kind.BlueImpact;
        bool dash = style == Kind.DashWake;
        // Flame and cinder layers get twice this count as capacity. For a ground burst, 46 base
        // flames plus 16 extra columns make 62, which is under the cap of 92.
        int particles = ground ? 46 : dash ? 14 : style == Kind.BlueRelease ? 15 : 28;

        ParticleSystem flame = Layer("Rolling flame", blue ? DALVEVIKFireArt.BlueFlame : DALVEVIKFireArt.Flame, particles * 2, false, 0.64f);
        DALVEVIKFireArt.AnimateFlame(flame, 1.45f);
        DALVEVIKFireArt.Cool(flame, Color.white, blue ? new Color(0.32f, 0.67f, 0.98f) : new Color(0.78f, 0.38f, 0.17f), 0.98f);
        ParticleSystem smoke = Layer("Expanding smoke", DALVEVIKFireArt.Smoke, particles, false, 0.45f);
        DALVEVIKFireArt.Cool(smoke, new Color(0.56f, 0.51f, 0.47f), new Color(0.34f, 0.32f, 0.32f), ground ? 0.65f : 0.4f);
        ParticleSystem cinders = Layer("Cinder spray", DALVEVIKFireArt.Spark, particles * 2, true, 0.17f);
        Color sparkColor = blue ? new Color(0.27f, 0.73f, 1f) : new Color(1f, 0.52f, 0.16f);
        DALVEVIKFireArt.Cool(cinders, Color.white, sparkColor, 1f);
        ParticleSystem.MainModule cinderMain = cinders.main;
        // Gravity makes only the cinders arc back down.
        cinderMain.gravityModifier = 0.59f;

        // DashWake gets no light.
        if (!dash) AddLight(blue ? new Color(0.2f, 0.58f, 1f) : new Color(1f, 0.43f, 0.16f), size);
        if (style == Kind.GroundSlam) {
            ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave {
                amplitude = 1.27f, frequency = 17f
            }, 0.33f, 32f, true);
        }

        // Each particle takes one slot of the circle, jittered inside it. With 28 particles, i = 7
        // gives t in [0.25, 0.286).
        for (int i = 0; i < particles; i++) {
            float t = (i + Chance()) / particles;
            Vector3 dir = Direction(style, t);
            float growth = size * Mathf.Lerp(1.25f, 3.05f, Chance());
            // The start offset runs along dir and reaches up to 0.37·size for ground bursts,
            // against 0.19·size for the others.
            Vector3 position = dir * (size * Mathf.Lerp(0.025f, ground ? 0.37f : 0.19f, Chance()));
            // Ground puffs are lifted and capped: a y of 0.1 becomes 0.32, and no y exceeds 0.97.
            if (ground) position.y = 0.22f + Mathf.Min(0.75f, position.y);
            float width = size * Mathf.Lerp(0.32f, 0.68f, Chance());
            float tilt = Mathf.Lerp(-56f, 56f, Chance());

            // The outward velocity gets a constant upward lift of 1.1.
            Emit(flame, position, dir * growth + Vector3.up * 1.1f, width,
                width * Mathf.Lerp(0.9f, 1.48f, Chance()), Mathf.Lerp(0.25f, 0.64f, Chance()), Color.white, tilt);
            // Every third ground particle adds a tall, slower-spreading flame column.
            if (ground && i % 3 == 0) {
                Emit(flame, position * 0.48f, dir * growth * 0.36f + Vector3.up * (2.2f + 5f * Chance()),
                    width * 0.9f, width * 1.67f, Mathf.Lerp(0.35f, 0.75f, Chance()), Color.white, tilt * 0.32f);
            }
            // Smoke spawns on even indices only and is skipped for DashWake.
            if (i % 2 == 0 && !dash) Emit(smoke, position + Vector3.up * 0.22f,
                dir * growth * 0.24f + Vector3.up * 1.75f, width * 1.86f, width * 1.5f,
                Mathf.Lerp(0.78f, 1.88f, Chance()), Color.white, tilt);
            // A spark is 4.5–10.5% of the flame width, and the cinder renderer also caps its
            // on-screen size at 0.06.
            float spark = width * Mathf.Lerp(0.045f, 0.105f, Chance());
            Emit(cinders, position, dir * growth * 1.18f + Vector3.up * Mathf.Lerp(0.95f, 5.7f, Chance()),
                spark, spark * 1.7f, Mathf.Lerp(0.33f, 1.04f, Chance()), sparkColor, tilt);
        }
    }

    /// <summary>
    /// Both range and intensity grow with size; size 1 gives a range of 4.3 and an intensity of
    /// 1.34.
    /// </summary>
    private void AddLight(Color color, float size) {
        flare = gameObject.AddComponent<Light>();
        flare.type = LightType.Point;
        flare.color = color;
        flare.range = 2f + size * 2.3f;
        flare.shadows = LightShadows.None;
        flare.intensity = flareStrength = 1f + size * 0.34f;
    }

    private void Update() {
        if (!flare) return;
        age += Time.deltaTime;
        // The light fades at an exponential rate of 10 per second: about 37% remains at 0.1 s and
        // about 0.55% at 0.52 s, when the light is destroyed.
        flare.intensity = flareStrength * Mathf.Exp(-age * 10f);
        if (age > 0.52f) UnityEngine.Object.Destroy(flare);
    }

    /// <summary>
    /// Maps t to an angle around a full circle. GroundSlam and Dome spread in the horizontal plane
    /// with 3 or 5 upward lobes. BlueRelease and the default case push toward local +z, and the
    /// dash kinds toward −z, stretching further as t grows. Worked example: GroundSlam at t = 0.25
    /// gives (0, 0.38, 1).
    /// </summary>
    private static Vector3 Direction(Kind kind, float t) {
        float angle = t * Mathf.PI * 2f;
        float x = Mathf.Cos(angle), y = Mathf.Sin(angle);
        switch (kind) {
            case Kind.GroundSlam: return new Vector3(x, 0.08f + 0.30f * Mathf.Abs(Mathf.Sin(angle * 3f)), y);
            case Kind.Dome: return new Vector3(x, 0.19f + 0.64f * Mathf.Abs(Mathf.Sin(angle * 5f)), y);
            case Kind.BlueRelease: return new Vector3(x * 0.45f, y * 0.33f + 0.17f, 0.38f + t * 1.48f);
            case Kind.BlueImpact: return new Vector3(x, y * 0.54f + 0.31f, Mathf.Sin(angle * 3f) * 0.78f);
            case Kind.DashOut: case Kind.DashWake: return new Vector3(x * 0.52f, y * 0.42f + 0.13f, -0.39f - 1.05f * t);
            default: return new Vector3(x * 0.77f, y * 0.58f + 0.18f, 0.29f + 0.8f * t);
        }
    }

    /// <summary>
    /// Builds a child particle system that only shows what Emit sends, because looping,
    /// play-on-awake and emission are all off. Play keeps the emitted particles simulating in the
    /// burst's local space.
    /// </summary>
    private ParticleSystem Layer(string label, Material material, int maxParticles, bool stretch, float turbulence) {
        GameObject objectForLayer = new(label);
        objectForLayer.transform.SetParent(transform, false);
        ParticleSystem system = objectForLayer.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = system.main;
        main.loop = false;
        main.playOnAwake = false;
        main.maxParticles = maxParticles;
        main.startSize3D = true;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        ParticleSystem.SizeOverLifetimeModule sizeOverLife = system.sizeOverLifetime;
        sizeOverLife.enabled = true;
        // Particles grow from 48% to 108% of their size by 28% of their life. Flame and smoke then
        // end at 112%, while stretched layers shrink to 17%.
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.48f), new Keyframe(0.28f, 1.08f),
                new Keyframe(1f, stretch ? 0.17f : 1.12f)));
        ParticleSystem.NoiseModule noise = system.noise;
        noise.enabled = true;
        noise.strength = turbulence;
        noise.frequency = 0.64f;
        noise.scrollSpeed = 1.18f;
        ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.maxParticleSize = stretch ? 0.06f : 0.25f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        system.Play();
        return system;
    }

    /// <summary>
    /// Emits one particle with explicit values: width sets x and z, height sets y, and tilt is the
    /// rotation in degrees.
    /// </summary>
    private static void Emit(ParticleSystem system, Vector3 point, Vector3 velocity,
        float width, float height, float lifetime, Color color, float tilt) {
        system.Emit(new ParticleSystem.EmitParams {
            position = point,
            velocity = velocity,
            startLifetime = lifetime,
            startColor = color,
            startSize3D = new Vector3(width, height, width),
            rotation = tilt
        }, 1);
    }

    /// <summary>
    /// Returns a uniform value in [0, 1) from this instance's own generator.
    /// </summary>
    private float Chance() => (float) random.NextDouble();
}
