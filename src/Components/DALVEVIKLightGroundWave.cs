using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>
    /// Server-side light that runs along the ground from a slam: it advances one step of Stride
    /// metres at a time at a fixed speed, follows the terrain, and hits each enemy near its front
    /// once. It ends after its steps, at a wall or drop, or when the owner or the run is gone.
    /// </summary>
    internal sealed class DALVEVIKLightGroundWave : MonoBehaviour
    {
        private const float Stride = 3f, Speed = 36f;
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
        private readonly List<CharacterBody> targets = new List<CharacterBody>();
        private CharacterBody owner;
        private Vector3 direction, front, marker;
        private float travelled, length, coefficient, width;
        private bool crit;
        private DamageSource source;

        /// <summary>
        /// steps × Stride is how far the wave runs: 18 steps (54 m) for the hammer finisher, 8
        /// (24 m) for the radiant ground slam. width is the hit radius around the front.
        /// </summary>
        internal static void Launch(CharacterBody owner, Vector3 origin, Vector3 direction, int steps, float coefficient,
            bool crit, DamageSource source, float width)
        {
            if (!NetworkServer.active || !owner) return;
            var wave = new GameObject("DALVEVIK light ground wave").AddComponent<DALVEVIKLightGroundWave>();
            wave.transform.position = origin;
            wave.owner = owner;
            wave.direction = DALVEVIKRadiance.Planar(direction, owner.transform.forward);
            wave.front = wave.marker = origin;
            wave.length = steps * Stride;
            wave.coefficient = coefficient;
            wave.crit = crit;
            wave.source = source;
            wave.width = width;
        }

        private void FixedUpdate()
        {
            if (!owner || !Run.instance || travelled >= length) { End(); return; }
            float step = Mathf.Min(Speed * Time.fixedDeltaTime, length - travelled);
            Vector3 next = front + direction * step;
            // The ground is looked for from 2.5 m above to 6.5 m below the last height, and the
            // wave stops at a wall or a drop.
            if (Physics.Linecast(front + Vector3.up, next + Vector3.up, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                || !DALVEVIKRadiance.TryGround(next + Vector3.up * 1.5f, out next, 8f)) { End(); return; }
            Vector3 previous = front;
            front = next;
            travelled += step;
            transform.position = front;
            targets.Clear();
            // Iterates over a copy because damage can kill bodies and change the live list.
            targets.AddRange(CharacterBody.readOnlyInstancesList);
            foreach (CharacterBody target in targets)
            {
                // The feet are tested against the segment swept this tick, so no enemy slips
                // between two ticks and flyers above the ground are passed under.
                if (!DALVEVIKRadiance.IsEnemy(owner, target) || DALVEVIKRadiance.Distance(target.footPosition, previous, front) > width
                    || !struck.Add(target.healthComponent)) continue;
                DALVEVIKRadiance.Deal(owner, gameObject, target.healthComponent, coefficient, crit, source,
                    direction * 500f + Vector3.up * 300f);
            }
            // One wake per stride keeps the light just behind the front.
            if ((front - marker).sqrMagnitude >= Stride * Stride || travelled >= length)
            {
                DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Wake, marker + Vector3.up * 0.2f, front - marker,
                    Vector3.Distance(marker, front), 0.42f);
                marker = front;
            }
        }

        private void End()
        {
            Log.Debug($"DALVEVIK light ground wave: ran {travelled:F1} of {length:F0}m and struck {struck.Count} targets.");
            Destroy(gameObject);
        }
    }
}
