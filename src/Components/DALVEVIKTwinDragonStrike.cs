/*
 * Runs a timed area attack and its effect: a moon falls onto a target point, then three dragons
 * strike around it. Summon creates a standalone object at the target facing the given direction,
 * copies the owner's damage and crit, resolves three ground points around it and asks the effect
 * manager to spawn the visual. The strike's FixedUpdate and the visual's Update each count their
 * own age from creation, and both key off MoonImpact, so the first blast lands as the drawn moon
 * is hidden and the ground ring starts expanding. MoonCenter is shared so the drawn descent and
 * the strike constants agree. Register must run before Spawn, since Spawn uses the static prefab
 * it builds.
 */
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    internal sealed class DALVEVIKTwinDragonStrike : MonoBehaviour
    {
        /// <summary>
        /// Impact times are seconds since the strike object was created and must stay ascending,
        /// because FixedUpdate checks each one only after the previous stage has fired. Radii and
        /// offsets are world units; MoonRadius is also the drawn moon's radius and the forward
        /// offset of the golden landing.
        /// </summary>
        internal const float MoonImpact = 2.76f,
            FireImpact = 3.03f,
            StormImpact = 3.32f,
            GoldenImpact = 3.66f,
            MoonRadius = 24f,
            MoonBlast = 86f,
            DragonBlast = 105f,
            DragonOffset = 22f,
            DragonSize = 2.05f,
            ChaseHeight = 170f,
            SkyDistance = 72f;
        /// <summary>
        /// Checked every tick; once it is gone the sequence is destroyed without firing the
        /// remaining hits.
        /// </summary>
        private CharacterBody owner;
        /// <summary>
        /// Resolved once in Summon, so the dragons hit where the ground was at cast time even if
        /// the owner moves.
        /// </summary>
        private Vector3 fireLanding, stormLanding, goldenLanding;
        /// <summary>
        /// Damage is the owner's damage stat copied at summon time; age accumulates fixed-step
        /// seconds.
        /// </summary>
        private float damage, age;
        /// <summary>
        /// Counts the stages already fired, from 0 to 4; each stage both checks and increments it,
        /// so no blast fires twice.
        /// </summary>
        private int hitIndex;
        private bool critical;

        /// <summary>
        /// The object is not parented to the owner, so the sequence stays at the target. Its
        /// rotation defines the local frame DragonLanding reads, so it must be set before the three
        /// landings are computed.
        /// </summary>
        internal static void Summon(CharacterBody owner, Vector3 target, Vector3 forward, bool critical)
        {
            var strike = new GameObject("DALVEVIK Twin Dragonfall damage sequence").AddComponent<DALVEVIKTwinDragonStrike>();
            strike.transform.SetPositionAndRotation(target, Util.QuaternionSafeLookRotation(forward));
            strike.owner = owner;
            strike.damage = owner.damage;
            strike.critical = critical;
            strike.fireLanding = DragonLanding(strike.transform, false);
            strike.stormLanding = DragonLanding(strike.transform, true);
            strike.goldenLanding = DragonLanding(strike.transform, false, true);
            DALVEVIKTwinDragonVisual.Spawn(target, strike.transform.rotation);
            Log.Debug($"DALVEVIK Triune Dragonfall summoned the moon and three dragons at {target}.");
        }

        /// <summary>
        /// Casts downward from above units over the point for reach units against world geometry
        /// only, ignoring triggers, and returns the input point if nothing is hit. With
        /// DragonLanding's 11 and 34, ground is found from 11 units above to 23 below the offset
        /// point.
        /// </summary>
        internal static Vector3 FindTerrain(Vector3 point, float above, float reach)
        {
            return Physics.Raycast(point + Vector3.up * above, Vector3.down, out RaycastHit hit, reach,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : point;
        }

        /// <summary>
        /// Picks a point in the strike's local frame and snaps it to terrain. Fire sits 22 units
        /// left and storm 22 right, both 4.5 units back; the radiant dragon lands 24 units straight
        /// ahead along the facing direction.
        /// </summary>
        internal static Vector3 DragonLanding(Transform center, bool storm, bool radiant = false)
        {
            Vector3 local = radiant ? new Vector3(0f, 0f, MoonRadius) :
                new Vector3(storm ? DragonOffset : -DragonOffset, 0f, -4.5f);
            return FindTerrain(center.TransformPoint(local), 11f, 34f);
        }

        /// <summary>
        /// Maps descent progress from 0 to 1 onto the moon's local centre. At 0 it is (0, 194, 72);
        /// at 1 it is (0, 24, 0), where a sphere of radius MoonRadius just touches the target. At
        /// 0.5, y = 24 + 170 × (1 − 0.218) ≈ 157 and z = 72 × (1 − 0.308) ≈ 49.8, so height falls
        /// off later than distance.
        /// </summary>
        internal static Vector3 MoonCenter(float travel)
        {
            return new Vector3(0f, MoonRadius + ChaseHeight * (1f - Mathf.Pow(travel, 2.2f)),
                SkyDistance * (1f - Mathf.Pow(travel, 1.7f)));
        }

        private void FixedUpdate()
        {
            // Stops without further hits if the owner is gone or the run has ended.
            if (!owner || !Run.instance) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            // The stages are separate ifs rather than else-ifs, so after a long gap several
            // overdue hits fire in the same tick, still in order.
            if (hitIndex == 0 && age >= MoonImpact)
            {
                hitIndex++;
                Hit("moon", transform.position, MoonBlast, 24f, DamageType.Stun1s, 140f);
            }
            if (hitIndex == 1 && age >= FireImpact)
            {
                hitIndex++;
                Hit("fire dragon", fireLanding, DragonBlast, 30f, DamageType.IgniteOnHit | DamageType.Stun1s, 260f);
            }
            if (hitIndex == 2 && age >= StormImpact)
            {
                hitIndex++;
                Hit("lightning dragon", stormLanding, DragonBlast, 30f, DamageType.Shock5s, 820f);
            }
            if (hitIndex == 3 && age >= GoldenImpact)
            {
                hitIndex++;
                Hit("golden dragon", goldenLanding, DragonBlast, 34f, DamageType.Stun1s, 1050f);
                // The golden hit is last: it spawns the radiance burst at its landing point and
                // then removes the strike object.
                DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Impact, goldenLanding, transform.forward, 52.5f, 0.74f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Fires one blast with no falloff, so every target inside the radius takes the full damage
        /// times coefficient. The position is lifted 0.8 units, the upward bonus force is half the
        /// base force, and Silent is always added to the given damage type. The log reports how
        /// many targets the blast hit.
        /// </summary>
        private void Hit(string phase, Vector3 position, float radius, float coefficient, DamageType type, float force)
        {
            var info = new BlastAttack
            {
                attacker = owner.gameObject,
                inflictor = gameObject,
                teamIndex = owner.teamComponent.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseDamage = damage * coefficient,
                baseForce = force,
                bonusForce = Vector3.up * (force * 0.5f),
                position = position + Vector3.up * 0.8f,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                crit = critical,
                damageType = new DamageTypeCombo { damageType = type | DamageType.Silent, damageSource = DamageSource.Special }
            }.Fire();
            Log.Info($"DALVEVIK Triune Dragonfall {phase} hit {info.hitCount} targets at {age:F2}s.");
        }
    }

    /// <summary>
    /// Draws the falling moon, its trail, the warning ring, the landing dust and flash, and three
    /// dragon chasers; it destroys itself after 5.41 seconds.
    /// </summary>
    internal sealed class DALVEVIKTwinDragonVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared across instances: the prefab comes from Register, while the material and meshes
        /// are built once by PrepareMoon on the first Start.
        /// </summary>
        private static GameObject prefab;
        private static Material stone;
        private static Mesh globe, fragmentMesh;
        private Transform moon, tail;
        private DALVEVIKTwinDragonSky sky;
        private ParticleSystem plasma, trailSmoke, dust, fragments;
        private LineRenderer warning;
        private Light flash;
        /// <summary>
        /// Eighty-one points let SetRing close the loop, since the last point repeats the first
        /// angle.
        /// </summary>
        private readonly Vector3[] warningPoints = new Vector3[81];
        private static readonly Color Ash = new Color(0.62f, 0.54f, 0.49f),
            Heat = new Color(1f, 0.37f, 0.09f);
        private float age;
        private bool landed;

        /// <summary>
        /// Builds a template carrying this component, clones it into a prefab and registers it as
        /// an effect; the temporary template is destroyed after cloning. Pooling is disabled, so
        /// each spawn gets a fresh instance whose Start rebuilds its children.
        /// </summary>
        internal static void Register()
        {
            var proxy = new GameObject("DALVEVIK Twin Dragonfall template");
            var effect = proxy.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.positionAtReferencedTransform = false;
            var attributes = proxy.AddComponent<VFXAttributes>();
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.High;
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.DoNotPool = true;
            proxy.AddComponent<DALVEVIKTwinDragonVisual>();
            prefab = PrefabAPI.InstantiateClone(proxy, "DALVEVIKTwinDragonfallEffect", false);
            Object.Destroy(proxy);
            Modules.Content.CreateAndAddEffectDef(prefab);
        }

        internal static void Spawn(Vector3 position, Quaternion rotation)
        {
            EffectManager.SpawnEffect(prefab, new EffectData { origin = position, rotation = rotation }, true);
        }

        /// <summary>
        /// Builds the whole effect hierarchy at runtime under this object. PrepareMoon must run
        /// first because the moon renderer and the fragment particles use its cached material and
        /// meshes. DrawDescent runs at the end so the first frame already shows the moon and ring
        /// in their starting state.
        /// </summary>
        private void Start()
        {
            PrepareMoon();
            DALVEVIKFireArt.Prepare();
            sky = gameObject.AddComponent<DALVEVIKTwinDragonSky>();
            moon = Child("Cratered moon");
            moon.gameObject.AddComponent<MeshFilter>().sharedMesh = globe;
            var renderer = moon.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = stone;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The globe mesh has diameter 1, so scaling by twice MoonRadius gives a 24-unit radius
            // that matches MoonCenter's touching point.
            moon.localScale = Vector3.one * (DALVEVIKTwinDragonStrike.MoonRadius * 2f);
            moon.localPosition = DALVEVIKTwinDragonStrike.MoonCenter(0f);
            tail = Child("Lunar entry trail");
            // The tail is a sibling of the moon rather than its child, so DrawDescent places it
            // behind the moon on its own.
            tail.localPosition = moon.localPosition;
            plasma = Particles(tail, "Heated entry plasma", DALVEVIKFireArt.Flame, 15.4f, 0f, 31f, 112);
            DALVEVIKFireArt.AnimateFlame(plasma, 1.3f);
            DALVEVIKFireArt.Cool(plasma, new Color(1f, 0.72f, 0.31f), Heat, 0.9f);
            trailSmoke = Particles(tail, "Trail smoke", DALVEVIKFireArt.Smoke, 21f, 0f, 12f, 100);
            DALVEVIKFireArt.Cool(trailSmoke, Ash, new Color(0.24f, 0.21f, 0.22f), 0.78f);
            // Dust and fragments have zero rate and speed; only the explicit Emit calls in Land
            // fill them.
            dust = Particles(transform, "Lunar contact dust", DALVEVIKFireArt.Smoke, 13f, 0f, 0f, 100);
            DALVEVIKFireArt.Cool(dust, new Color(0.95f, 0.75f, 0.59f), Ash, 0.98f);
            fragments = Particles(transform, "Ejected lunar rock", stone, 1.1f, 0f, 0f, 70);
            // Fragments fall under strong gravity and tumble randomly around z, drawn as the rock
            // mesh instead of billboards.
            var contact = fragments.main;
            contact.gravityModifier = 4.2f;
            contact.startRotation3D = true;
            var tumble = fragments.rotationOverLifetime;
            tumble.enabled = true;
            tumble.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
            var renderParticles = fragments.GetComponent<ParticleSystemRenderer>();
            renderParticles.renderMode = ParticleSystemRenderMode.Mesh;
            renderParticles.mesh = fragmentMesh;
            warning = Child("Lunar landing marker").gameObject.AddComponent<LineRenderer>();
            // Local space keeps the ring centred on the strike and turned with its rotation.
            warning.useWorldSpace = false;
            warning.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKLightning.LineMaterial(true));
            warning.positionCount = warningPoints.Length;
            warning.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            flash = Child("Lunar impact light").gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.transform.localPosition = Vector3.up * 3f;
            flash.range = 115f;
            flash.color = new Color(1f, 0.61f, 0.32f);
            // Starts dark; Update drives the intensity only after the moon lands.
            flash.intensity = 0f;
            // The three flag sets match DragonLanding's fire, storm and radiant arguments.
            BlazeDragonVisual.CreateChaser(transform, false);
            BlazeDragonVisual.CreateChaser(transform, true);
            BlazeDragonVisual.CreateChaser(transform, false, true);
            DrawDescent();
        }

        /// <summary>
        /// Before MoonImpact the descent is redrawn each frame; after it, Land runs once and the
        /// flash and ground wave follow time since impact. Example: 0.1 s after impact the flash is
        /// 13 × e^−0.86 ≈ 5.5.
        /// </summary>
        private void Update()
        {
            age += Time.deltaTime;
            sky.Sample(age);
            // The lifetime runs past the golden hit at 3.66 s so the dust and the fading ring can
            // finish.
            if (age > 5.41f) { Destroy(gameObject); return; }
            if (age < DALVEVIKTwinDragonStrike.MoonImpact) { DrawDescent(); return; }
            if (!landed) Land();
            float since = age - DALVEVIKTwinDragonStrike.MoonImpact;
            flash.intensity = 13f * Mathf.Exp(-since * 8.6f);
            DrawGroundWave(since);
        }

        /// <summary>
        /// Travel is age as a fraction of MoonImpact, clamped to 1. Direction points from a
        /// slightly later path sample back to the current one, against the motion, so the tail sits
        /// 0.61 radii (about 14.6 units) behind the moon. At travel 1 both samples coincide and the
        /// direction is zero, so the look rotation falls back to up.
        /// </summary>
        private void DrawDescent()
        {
            float travel = Mathf.Clamp01(age / DALVEVIKTwinDragonStrike.MoonImpact),
                spin = travel * travel;
            Vector3 center = DALVEVIKTwinDragonStrike.MoonCenter(travel);
            Vector3 next = DALVEVIKTwinDragonStrike.MoonCenter(Mathf.Min(1f, travel + 0.025f));
            Vector3 direction = (center - next).normalized;
            moon.SetLocalPositionAndRotation(center, Quaternion.Euler(9f + travel * 10f,
                167f + travel * 31f, -17f));
            tail.SetLocalPositionAndRotation(center + direction * (DALVEVIKTwinDragonStrike.MoonRadius * 0.61f),
                Util.QuaternionSafeLookRotation(direction.sqrMagnitude > 0.01f ? direction : Vector3.up));
            var heat = plasma.emission;
            // Plasma follows travel squared and ramps late; smoke ramps linearly.
            heat.rateOverTime = Mathf.Lerp(12f, 69f, spin);
            var smoke = trailSmoke.emission;
            smoke.rateOverTime = Mathf.Lerp(9f, 48f, travel);
            float variation = 0.64f + 0.36f * Mathf.Sin(age * 10f);
            // The ring stays at full blast radius, widening and brightening as the moon nears,
            // with a sine flicker between 0.28 and 1 times the peak opacity.
            SetRing(DALVEVIKTwinDragonStrike.MoonBlast, 0.36f + travel * 0.55f, 0.1f + 0.24f * travel * variation);
        }

        /// <summary>
        /// Guarded by landed so it runs once. The moon is hidden, and the trail emitters only stop
        /// emitting, so their existing particles fade out. Then 66 dust puffs and rock fragments
        /// are thrown outward, their directions stepped by the golden angle to spread them around
        /// the circle.
        /// </summary>
        private void Land()
        {
            landed = true;
            moon.gameObject.SetActive(false);
            plasma.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            trailSmoke.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            ShakeEmitter.CreateSimpleShakeEmitter(transform.position,
                new Wave { amplitude = 5.1f, frequency = 13f }, 0.59f, 230f, true);
            DALVEVIKLightningSound.Play(transform, true, 0.92f);
            Log.Debug("DALVEVIK Twin Dragonfall lunar collision dust and impact shake started.");
            for (int i = 0; i < 66; i++)
            {
                float angle = i * 2.399963f;
                Vector3 direction = transform.TransformDirection(
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                float random = DALVEVIKLightning.Jitter(i * 45 + 91);
                // Spawn distance, speed, size and lifetime all scale with the same value from
                // Jitter, so a puff that starts farther out is also faster and bigger.
                Vector3 point = transform.position + direction * (3.5f + 19f * random) + Vector3.up * 1.9f;
                dust.Emit(new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = direction * (22f + 34f * random) + Vector3.up * (4f + 11f * random),
                    startSize = 9f + 18f * random,
                    startLifetime = 1.15f + random * 1.1f,
                    startColor = Color.white
                }, 1);
                fragments.Emit(new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = direction * (17f + 26f * random) + Vector3.up * (11f + 26f * random),
                    startSize = 0.7f + 2.7f * random,
                    startLifetime = 0.82f + random * 0.94f,
                    startColor = Color.white
                }, 1);
            }
        }

        private void DrawGroundWave(float time)
        {
            // Ease-out over 0.52 s: t = time / 0.52, travel = 1 − (1 − t)^2.6. At 0.26 s travel ≈
            // 0.835 and the range is about 74 units; width shrinks from 3.1 to 0.7, and opacity
            // decays on its own exponential clock.
            float travel = 1f - Mathf.Pow(1f - Mathf.Clamp01(time / 0.52f), 2.6f);
            SetRing(Mathf.Lerp(15f, DALVEVIKTwinDragonStrike.MoonBlast, travel),
                Mathf.Lerp(3.1f, 0.7f, travel), 0.68f * Mathf.Exp(-time * 4.7f));
        }

        /// <summary>
        /// Rebuilds the whole ring on each call. Angles step by 2π/80, so point 80 lands back on
        /// point 0 and closes the loop, with a small seven-lobed vertical wobble above the ground.
        /// </summary>
        private void SetRing(float range, float width, float opacity)
        {
            for (int i = 0; i < warningPoints.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / (warningPoints.Length - 1);
                warningPoints[i] = new Vector3(Mathf.Cos(angle) * range,
                    0.24f + 0.09f * Mathf.Sin(angle * 7f), Mathf.Sin(angle) * range);
            }
            warning.SetPositions(warningPoints);
            warning.widthMultiplier = width;
            warning.startColor = warning.endColor = new Color(1f, 0.63f, 0.32f, opacity);
        }

        /// <summary>
        /// With worldPositionStays false, the child sits at the parent's origin with no local
        /// rotation.
        /// </summary>
        private Transform Child(string label)
        {
            var child = new GameObject(label).transform;
            child.SetParent(transform, false);
            return child;
        }

        /// <summary>
        /// Wraps AddFlame with this effect's material wrapping, caps the particle count, sets
        /// lifetime to 0.55–1.05 s and sets the emitter radius to 62% of size.
        /// </summary>
        private static ParticleSystem Particles(Transform parent, string name, Material material,
            float size, float rate, float speed, int max)
        {
            var body = new GameObject(name);
            body.transform.SetParent(parent, false);
            var particles = DALVEVIKBlazeAppearance.AddFlame(body, size, rate, speed, false,
                DALVEVIKTwinDragonSky.AboveStorm(material));
            var main = particles.main;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.05f);
            var shape = particles.shape;
            shape.radius = size * 0.62f;
            return particles;
        }

        /// <summary>
        /// Runs once per process, with the stone material serving as the built flag. A loaded lunar
        /// texture is used when available; otherwise a procedural one is painted. U repeats across
        /// the longitude seam, while V clamps at the poles.
        /// </summary>
        private static void PrepareMoon()
        {
            if (stone) return;
            globe = MakeGlobe();
            var fragment = new Mesh { name = "Broken lunar rock" };
            // Six vertices, top and bottom tips around a four-point girdle, joined into eight
            // triangles as an irregular double pyramid.
            fragment.vertices = new[]
            {
                new Vector3(0.1f, .72f, .1f), new Vector3(-.1f, -.55f, .16f),
                Vector3.right, Vector3.forward * .68f, Vector3.left * .74f, Vector3.back * .6f
            };
            fragment.triangles = new[] { 0, 3, 2, 0, 4, 3, 0, 5, 4, 0, 2, 5,
                1, 2, 3, 1, 3, 4, 1, 4, 5, 1, 5, 2 };
            fragmentMesh = fragment;
            fragmentMesh.uv = new[] { new Vector2(.43f, .81f), new Vector2(.82f, .22f),
                new Vector2(.12f, .61f), new Vector2(.86f, .33f), new Vector2(.51f, .21f),
                new Vector2(.3f, .56f) };
            fragmentMesh.RecalculateNormals();
            var detail = DALVEVIKFireArt.LoadAtlas("lunar-lroc.jpg", true);
            bool realSurface = detail;
            if (detail)
            {
                detail.wrapModeU = TextureWrapMode.Repeat;
                detail.wrapModeV = TextureWrapMode.Clamp;
                detail.filterMode = FilterMode.Trilinear;
            }
            else detail = PaintFallbackMoon();
            // Uses an unlit shader when it can be found, otherwise Standard.
            var surface = new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Standard"));
            surface.name = realSurface ? "LROC lunar surface" : "Opaque cratered lunar rock";
            surface.mainTexture = detail;
            surface.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            stone = surface;
        }

        /// <summary>
        /// Builds a UV sphere of radius 0.5 from 45 rows by 81 columns of vertices; the last column
        /// repeats the first at u = 1 so the seam has its own UVs. Each normal is the vertex's unit
        /// direction. Only cells before the last row and column emit two triangles, giving 44 × 80
        /// × 6 = 21,120 indices.
        /// </summary>
        private static Mesh MakeGlobe()
        {
            const int bands = 44, sectors = 80, width = sectors + 1;
            Vector3[] points = new Vector3[width * (bands + 1)], normals = new Vector3[points.Length];
            Vector2[] uvs = new Vector2[points.Length];
            int[] triangles = new int[bands * sectors * 6];
            for (int y = 0; y <= bands; y++)
                for (int x = 0; x <= sectors; x++)
                {
                    int index = y * width + x;
                    float u = x / (float)sectors, v = y / (float)bands;
                    float lon = (u - .5f) * Mathf.PI * 2f, lat = (v - .5f) * Mathf.PI;
                    normals[index] = new Vector3(Mathf.Sin(lon) * Mathf.Cos(lat),
                        Mathf.Sin(lat), Mathf.Cos(lon) * Mathf.Cos(lat));
                    points[index] = normals[index] * 0.5f;
                    uvs[index] = new Vector2(u, v);
                    if (y == bands || x == sectors) continue;
                    int slot = (y * sectors + x) * 6;
                    triangles[slot] = index;
                    triangles[slot + 1] = index + 1;
                    triangles[slot + 2] = index + width;
                    triangles[slot + 3] = index + 1;
                    triangles[slot + 4] = index + width + 1;
                    triangles[slot + 5] = index + width;
                }
            return new Mesh { name = "Lunar registration globe", vertices = points,
                normals = normals, uv = uvs, triangles = triangles };
        }

        /// <summary>
        /// Paints a 512 × 256 longitude–latitude moon. Each pixel maps to a sphere direction, gets
        /// a base tone from two Perlin layers, is shaped by 16 crater basins and is then shaded by
        /// a fixed sun.
        /// </summary>
        private static Texture2D PaintFallbackMoon()
        {
            const int width = 512, height = 256;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                name = "DALVEVIK lunar craters",
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            var pixels = new Color32[width * height];
            Vector3[] basins = new Vector3[16];
            // Basin centres get azimuths stepped by the golden angle and Jitter-chosen heights
            // within ±0.88, and stay on the unit sphere.
            for (int i = 0; i < basins.Length; i++)
            {
                float elevation = Mathf.Lerp(-0.88f, 0.88f, DALVEVIKLightning.Jitter(i * 71 + 17));
                float azimuth = i * 2.399963f;
                float ring = Mathf.Sqrt(1f - elevation * elevation);
                basins[i] = new Vector3(Mathf.Cos(azimuth) * ring, elevation, Mathf.Sin(azimuth) * ring);
            }
            Vector3 sun = new Vector3(-0.56f, 0.68f, 0.63f).normalized;
            for (int v = 0; v < height; v++)
            {
                float colatitude = (v + 0.5f) * Mathf.PI / height;
                for (int u = 0; u < width; u++)
                {
                    float longitude = (u + 0.5f) * Mathf.PI * 2f / width;
                    Vector3 normal = new Vector3(Mathf.Cos(longitude) * Mathf.Sin(colatitude),
                        -Mathf.Cos(colatitude), Mathf.Sin(longitude) * Mathf.Sin(colatitude));
                    float regions = Mathf.PerlinNoise(normal.x * 4f + normal.y * 3f + 17f,
                        normal.z * 4.6f - normal.y * 1.9f + 11f);
                    float maria = Mathf.PerlinNoise(normal.x * 37f + normal.z * 19f + 53f,
                        normal.y * 39f - normal.z * 17f + 61f);
                    float tone = 0.39f + 0.33f * regions + 0.24f * maria;
                    for (int i = 0; i < basins.Length; i++)
                    {
                        // Distance is one minus the cosine of the angle to the basin, divided by a
                        // size that cycles through five values from 0.011 to 0.0282. Near distance
                        // 1 a bright rim is added; below 0.9 the floor darkens, down to −0.25 at
                        // the centre.
                        float distance = (1f - Vector3.Dot(normal, basins[i])) / (0.011f + i % 5 * 0.0043f);
                        tone += 0.19f * Mathf.Clamp01(1f - Mathf.Abs(distance - 1f) * 3.5f)
                              - 0.25f * Mathf.Clamp01((0.9f - distance) * 2.6f);
                    }
                    // Lighting never drops below 0.53, so the side facing away from the sun stays
                    // visible.
                    float lit = 0.53f + 0.47f * Mathf.Clamp01(Vector3.Dot(sun, normal) + 0.15f);
                    // Color.Lerp clamps tone to the 0–1 range, so stacked crater terms cannot push
                    // the colour past either end.
                    pixels[v * width + u] = Color.Lerp(new Color(0.25f, .25f, .3f),
                        new Color(0.96f, .9f, .8f), tone) * new Color(lit, lit, lit, 1f);
                }
            }
            texture.SetPixels32(pixels);
            // Builds mipmaps and then releases the CPU copy, so the pixels cannot be read or
            // changed afterwards.
            texture.Apply(true, true);
            return texture;
        }
    }
}
