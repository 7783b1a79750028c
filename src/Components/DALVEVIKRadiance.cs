using System.Collections.Generic;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>
    /// The light counterpart of DALVEVIKLightning: a networked line effect plus the server-side
    /// damage helpers of the light hammer and the radiant form.
    /// </summary>
    internal sealed class DALVEVIKRadiance : MonoBehaviour
    {
        internal static readonly Color WhiteGold = new Color(1f, 0.93f, 0.7f);
        internal static readonly Color Amber = new Color(1f, 0.62f, 0.2f);
        private static GameObject prefab;
        private static Material filament;

        /// <summary>
        /// Travels in EffectData.genericUInt, so the order must not change.
        /// </summary>
        internal enum Shape : uint { Impact, Pillar, Wake, Dome }

        private Shape shape;
        private LineRenderer[] strips;
        private Light flash;
        private Vector3 axis;
        private float age, size, life;

        /// <summary>
        /// Additive and transparent (queue 3000, above 2984), so DALVEVIKTwinDragonSky.AboveStorm
        /// can lift it over the storm sky.
        /// </summary>
        internal static Material Filament => filament ? filament : filament = new Material(DALVEVIKLightning.LineMaterial(true))
        { name = "DALVEVIK light filament", renderQueue = 3000 };

        internal static void Register()
        {
            GameObject template = new GameObject("DALVEVIK radiance template");
            EffectComponent effect = template.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.positionAtReferencedTransform = false;
            VFXAttributes vfx = template.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.High;
            // Start reads the effect data once, so a pooled instance would keep its old shape.
            vfx.DoNotPool = true;
            template.AddComponent<DALVEVIKRadiance>();
            prefab = PrefabAPI.InstantiateClone(template, "DALVEVIKRadianceEffect", false);
            UnityEngine.Object.Destroy(template);
            Modules.Content.CreateAndAddEffectDef(prefab);
        }

        /// <summary>
        /// size is the radius for Impact and Dome, the height for Pillar and the length for Wake;
        /// duration is the lifetime in seconds. Only the server spawns; clients get it through
        /// EffectManager.
        /// </summary>
        internal static void Spawn(Shape shape, Vector3 position, Vector3 direction, float size, float duration)
        {
            if (prefab && NetworkServer.active) EffectManager.SpawnEffect(prefab, new EffectData {
                origin = position, start = position + direction.normalized * size, scale = size,
                genericFloat = duration, genericUInt = (uint)shape }, true);
        }

        internal static LineRenderer Strip(Transform parent, string name, int points, bool loop)
        {
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            // Points are given in the parent's local space, so the strip moves with it.
            line.useWorldSpace = false;
            line.positionCount = points;
            line.loop = loop;
            line.sharedMaterial = Filament;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Open strips taper toward their end; closed rings keep one width all round.
            line.widthCurve = loop ? AnimationCurve.Linear(0f, 1f, 1f, 1f)
                : new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f));
            return line;
        }

        /// <summary>
        /// The material is additive, so alpha scales brightness: intensity 0 is invisible.
        /// </summary>
        internal static void Paint(LineRenderer line, Color color, float intensity, float width)
        {
            color.a *= Mathf.Clamp01(intensity);
            line.startColor = line.endColor = color;
            line.widthMultiplier = width;
        }

        /// <summary>
        /// Horizontal unit direction. Falls back to the flattened fallback, then to world forward,
        /// so the result is never zero.
        /// </summary>
        internal static Vector3 Planar(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) { direction = fallback; direction.y = 0f; }
            return direction.sqrMagnitude < 0.0001f ? Vector3.forward : direction.normalized;
        }

        /// <summary>
        /// Casts down from 1 m above the point, so ground a little above it (a step or slope) is
        /// still found. On a miss ground is the point itself.
        /// </summary>
        internal static bool TryGround(Vector3 point, out Vector3 ground, float maxDistance)
        {
            bool found = Physics.Raycast(point + Vector3.up, Vector3.down, out RaycastHit hit, maxDistance + 1f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            ground = found ? hit.point : point;
            return found;
        }

        /// <summary>
        /// Flat blast with no falloff that stuns every enemy it hits. Returns the number of
        /// targets hit.
        /// </summary>
        internal static int Hit(CharacterBody caster, Vector3 center, float radius, float coefficient, bool crit,
            DamageSource source, float force)
        {
            if (!NetworkServer.active) return 0;
            BlastAttack attack = new BlastAttack {
                attacker = caster.gameObject, inflictor = caster.gameObject,
                teamIndex = caster.teamComponent.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseDamage = coefficient * caster.damage, baseForce = force,
                position = center, radius = radius,
                falloffModel = BlastAttack.FalloffModel.None, losType = BlastAttack.LoSType.NearestHit,
                crit = crit, procCoefficient = 1f,
                damageType = new DamageTypeCombo { damageType = DamageType.AOE | DamageType.Stun1s, damageSource = source } };
            return attack.Fire().hitCount;
        }

        /// <summary>
        /// Piercing beam along the aim, stopped only by world geometry. Every enemy whose hurt box
        /// the ray crosses, or whose center lies within radius of it, is hit once. The visual
        /// runs from origin to the end. Returns the number of targets hit.
        /// </summary>
        internal static int RayAttack(CharacterBody caster, Vector3 origin, Ray aim, float range, float coefficient,
            float radius, bool crit, DamageSource source)
        {
            if (!NetworkServer.active) return 0;
            float length = Physics.Raycast(aim, out RaycastHit wall, range, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore) ? wall.distance : range;
            Vector3 end = aim.GetPoint(length);
            var struck = new HashSet<HealthComponent>();
            foreach (RaycastHit hit in Physics.RaycastAll(aim, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (box && box.healthComponent && IsEnemy(caster, box.healthComponent.body)) struck.Add(box.healthComponent);
            }
            // Damage comes after the scan, so the live list cannot change under it.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (IsEnemy(caster, body) && Distance(body.corePosition, aim.origin, end) <= radius) struck.Add(body.healthComponent);
            foreach (HealthComponent target in struck)
                Deal(caster, caster.gameObject, target, coefficient, crit, source, aim.direction * 300f);
            Spawn(Shape.Wake, origin, end - origin, Vector3.Distance(origin, end), 0.3f);
            if (length < range) Spawn(Shape.Impact, end, aim.direction, radius * 3f, 0.3f);
            return struck.Count;
        }

        internal static bool IsEnemy(CharacterBody caster, CharacterBody target)
        {
            return target && target != caster && target.healthComponent && target.healthComponent.alive
                && TeamMask.GetEnemyTeams(caster.teamComponent.teamIndex).HasTeam(target.teamComponent.teamIndex);
        }

        /// <summary>
        /// Distance from point to the segment a–b.
        /// </summary>
        internal static float Distance(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            float along = segment.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, segment) / segment.sqrMagnitude) : 0f;
            return Vector3.Distance(point, a + segment * along);
        }

        /// <summary>
        /// One hit of coefficient × caster damage, with on-hit effects raised as a normal attack
        /// would, since TakeDamage alone does not raise them.
        /// </summary>
        internal static void Deal(CharacterBody caster, GameObject inflictor, HealthComponent target, float coefficient,
            bool crit, DamageSource source, Vector3 force)
        {
            var info = new DamageInfo {
                attacker = caster.gameObject, inflictor = inflictor, damage = coefficient * caster.damage,
                crit = crit, position = target.body.corePosition, force = force, procCoefficient = 1f,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageSource = source } };
            target.TakeDamage(info);
            if (!info.rejected && GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            }
        }

        private void Start()
        {
            EffectData data = GetComponent<EffectComponent>().effectData;
            shape = (Shape)data.genericUInt;
            // Keeps widths and light range in bounds for odd values sent over the network.
            size = Mathf.Clamp(data.scale, 0.15f, 160f);
            life = Mathf.Clamp(data.genericFloat, 0.05f, 10f);
            // Rings lie flat in world space; the axis of a pillar or wake is the sent end point.
            transform.rotation = Quaternion.identity;
            axis = transform.InverseTransformPoint(data.start);
            bool ring = shape == Shape.Impact || shape == Shape.Dome;
            strips = new LineRenderer[shape == Shape.Dome ? 13 : ring ? 9 : shape == Shape.Pillar ? 4 : 3];
            for (int i = 0; i < strips.Length; i++)
            {
                bool loop = i == 0 && shape != Shape.Wake;
                strips[i] = Strip(transform, loop ? "Light ring" : "Light filament",
                    loop ? 48 : shape == Shape.Wake ? 16 : 10, loop);
            }
            flash = DALVEVIKLightning.AddLight(transform, Mathf.Min(size * 2f + 6f, 60f));
            flash.color = WhiteGold;
            Draw();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            Draw();
        }

        private void Draw()
        {
            float t = age / life;
            // Brightness rises over the first 0.04 s and fades to zero at the end of life. The dome
            // instead dims slowly and fades over its last 0.4 s, like the lightning dome.
            float fade = Mathf.Clamp01(age * 25f) * Mathf.Pow(1f - t, 1.4f);
            if (shape == Shape.Dome) fade = Mathf.Clamp01((life - age) * 2.5f) * Mathf.Lerp(0.8f, 0.3f, Mathf.Clamp01(age * 0.5f));
            float spread = Mathf.Lerp(0.25f, 1f, 1f - Mathf.Exp(-age * 10f));
            if (shape == Shape.Impact) DrawImpact(fade, spread);
            else if (shape == Shape.Dome) DrawDome(fade);
            else if (shape == Shape.Pillar) DrawPillar(fade, spread);
            else DrawWake(fade, t);
            flash.intensity = Mathf.Min(6f, size * 0.5f + 1.5f) * fade * (shape == Shape.Dome ? 0.3f : 1f);
        }

        private void DrawImpact(float fade, float spread)
        {
            float radius = size * spread;
            Ring(strips[0], radius, 0.15f);
            Paint(strips[0], WhiteGold, fade, Mathf.Clamp(size * 0.05f, 0.08f, 1.2f));
            // Sun rays leave the center at fixed jittered angles; every other one rises.
            for (int i = 1; i < strips.Length; i++)
            {
                LineRenderer ray = strips[i];
                float angle = i * Mathf.PI * 2f / (strips.Length - 1) + DALVEVIKLightning.Jitter(i * 13) * 0.4f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float reach = radius * Mathf.Lerp(0.6f, 1f, DALVEVIKLightning.Jitter(i * 29));
                float rise = i % 2 == 0 ? reach * 0.35f : 0.1f;
                for (int p = 0; p < ray.positionCount; p++)
                {
                    float along = p / (ray.positionCount - 1f);
                    ray.SetPosition(p, outward * reach * Mathf.Lerp(0.12f, 1f, along) + Vector3.up * (0.15f + rise * along * along));
                }
                Paint(ray, i % 2 == 0 ? WhiteGold : Amber, fade, Mathf.Clamp(size * 0.03f, 0.05f, 0.8f));
            }
        }

        private void DrawDome(float fade)
        {
            // 12 meridians grow with the damage field, so the light matches what can be hit.
            float radius = FireDomeField.RadiusAt(age, size);
            Ring(strips[0], radius, 0.12f);
            Paint(strips[0], WhiteGold, fade, radius * 0.04f);
            for (int i = 1; i < strips.Length; i++)
            {
                LineRenderer meridian = strips[i];
                float angle = i * Mathf.PI * 2f / (strips.Length - 1) + age * 0.3f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int p = 0; p < meridian.positionCount; p++)
                {
                    float latitude = p / (meridian.positionCount - 1f) * Mathf.PI * 0.5f;
                    meridian.SetPosition(p, (outward * Mathf.Cos(latitude) + Vector3.up * Mathf.Sin(latitude)) * radius);
                }
                Paint(meridian, i % 2 == 0 ? WhiteGold : Amber, fade * (0.6f + 0.4f * DALVEVIKLightning.Jitter(i + Mathf.FloorToInt(age * 12f) * 7)),
                    radius * 0.025f);
            }
        }

        private void DrawPillar(float fade, float spread)
        {
            Ring(strips[0], size * 0.3f * spread, 0.1f);
            Paint(strips[0], Amber, fade, size * 0.04f);
            Basis(out Vector3 side, out Vector3 up);
            // Three strands twist up the axis and narrow toward the top.
            for (int i = 1; i < strips.Length; i++)
            {
                LineRenderer strand = strips[i];
                for (int p = 0; p < strand.positionCount; p++)
                {
                    float along = p / (strand.positionCount - 1f);
                    float turn = along * 4f + age * 9f + i * 2.094f;
                    float width = size * 0.09f * (1f - along * 0.5f);
                    strand.SetPosition(p, axis * along * spread + (side * Mathf.Cos(turn) + up * Mathf.Sin(turn)) * width);
                }
                Paint(strand, i == 1 ? WhiteGold : Amber, fade, size * 0.035f);
            }
        }

        private void DrawWake(float fade, float t)
        {
            Basis(out Vector3 side, out Vector3 up);
            // The tail dissolves toward the head as the wake ages.
            float tail = Mathf.Clamp01(t * 1.2f - 0.2f);
            for (int i = 0; i < strips.Length; i++)
            {
                LineRenderer strand = strips[i];
                for (int p = 0; p < strand.positionCount; p++)
                {
                    float along = Mathf.Lerp(tail, 1f, p / (strand.positionCount - 1f));
                    float wave = Mathf.Sin(along * 12f + i * 2.094f + age * 20f) * 0.25f * (1f - along);
                    strand.SetPosition(p, axis * along + (side * Mathf.Cos(i * 2.094f) + up * Mathf.Sin(i * 2.094f)) * wave);
                }
                Paint(strand, i == 0 ? WhiteGold : Amber, fade, Mathf.Clamp(size * 0.012f, 0.12f, 0.6f));
            }
        }

        private static void Ring(LineRenderer ring, float radius, float height)
        {
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / ring.positionCount;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Two unit vectors across the axis; the helper is never near-parallel to it.
        /// </summary>
        private void Basis(out Vector3 side, out Vector3 up)
        {
            Vector3 direction = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.up;
            side = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            up = Vector3.Cross(direction, side);
        }
    }
}
