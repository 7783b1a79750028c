/*
 * Two behaviours for the thrown spear projectile: one spins a child model every frame for looks,
 * and the other writes a debug log line when the spear strikes something with health on the
 * server.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>Spins a child model during flight.</summary>
    internal sealed class ThrownSpearVisual : MonoBehaviour
    {
        [SerializeField]
        internal Transform spindle;

        private float spin;

        private void LateUpdate()
        {
            // Spins at 860 degrees per second, so about 14.3 degrees per frame at 60 fps;
            // Mathf.Repeat keeps the angle within 0–360 so the float never grows without limit.
            spin = Mathf.Repeat(spin + Time.deltaTime * 860f, 360f);
            // The fixed 38-degree tilt is added before spinning about local X.
            spindle.localRotation = Quaternion.AngleAxis(38f + spin, Vector3.right);
        }
    }

    /// <summary>Logs spear hits on the server.</summary>
    internal sealed class ThrownSpearImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public void OnProjectileImpact(ProjectileImpactInfo impact)
        {
            // Only runs on the server, and only for colliders that carry a HurtBox linked to a
            // health component.
            if (NetworkServer.active && impact.collider && impact.collider.TryGetComponent<HurtBox>(out var hurtbox)
                && hurtbox.healthComponent)
                Log.Debug($"DALVEVIK spear throw: hit {hurtbox.healthComponent.body?.GetDisplayName()}.");
        }
    }
}
