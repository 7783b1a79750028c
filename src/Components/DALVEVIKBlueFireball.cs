/*
 * Turns a cloned projectile prefab into a straight, gravity-free blue fireball that explodes when
 * it hits an enemy or the world. CreateProjectile clones the source with networking and retunes
 * its speed and lifetime. It then swaps the single-target impact for an impact explosion and
 * attaches a ghost built by CreateGhost. The ghost is two backward-facing blue flame layers plus a
 * point light.
 */
using ObbeZo.Modules;
using R2API;
using UnityEngine;
using RoR2;
using RoR2.Projectile;

namespace ObbeZo.Survivors.DALVEVIK.Components;

internal static class DALVEVIKBlueFireball {

    /// <summary>
    /// Range divided by Speed gives the flight time: 108 / 57 ≈ 1.895 s.
    /// </summary>
    internal const float Speed = 57f, Range = 108f, Radius = 4.2f, Damage = 4.1f;

    internal static GameObject CreateProjectile(GameObject source) {
        GameObject result = PrefabAPI.InstantiateClone(source, "DALVEVIKBlueFireballProjectile", true);
        ProjectileSimple simple = result.GetComponent<ProjectileSimple>();
        simple.desiredForwardSpeed = Speed;
        // About 1.975 s, which is slightly longer than the explosion fuse set below, so the fuse
        // runs out first.
        simple.lifetime = Range / Speed + 0.08f;
        simple.enableVelocityOverLifetime = false;
        simple.oscillate = false;
        Rigidbody rigidbody = result.GetComponent<Rigidbody>();
        rigidbody.useGravity = false;
        result.GetComponent<SphereCollider>().radius = 0.43f;

        ProjectileSingleTargetImpact single = result.GetComponent<ProjectileSingleTargetImpact>();
        // Removing the single-target impact leaves the impact explosion to handle hits.
        if (single) Object.DestroyImmediate(single);
        ProjectileImpactExplosion explosion = result.AddComponent<ProjectileImpactExplosion>();
        explosion.destroyOnEnemy = true;
        explosion.destroyOnWorld = true;
        explosion.lifetime = Range / Speed;
        explosion.blastRadius = Radius;
        explosion.blastDamageCoefficient = 1f;
        explosion.blastProcCoefficient = 0.85f;
        // With no falloff, every target inside the 4.2 radius takes the full coefficient.
        explosion.falloffModel = BlastAttack.FalloffModel.None;
        // Null unless DALVEVIKBlazeBurst.Register ran first.
        explosion.impactEffect = DALVEVIKBlazeBurst.blueImpactPrefab;

        ProjectileController controller = result.GetComponent<ProjectileController>();
        controller.startSound = string.Empty;
        controller.procCoefficient = 1f;
        // The address is cleared, and the ghost built below is assigned directly.
        controller.ghostPrefabAddress = null;
        controller.ghostPrefab = CreateGhost();
        Content.AddProjectilePrefab(result);
        return result;
    }

    /// <summary>
    /// Prepare runs first so the blue flame material is available. The core layer simulates locally
    /// inside a small sphere, while the exhaust layer, which emits faster, simulates in world space
    /// so it trails behind.
    /// </summary>
    private static GameObject CreateGhost() {
        DALVEVIKFireArt.Prepare();
        GameObject template = new("Blue fireball ghost template");
        template.AddComponent<ProjectileGhostController>();
        ParticleSystem core = CreateLayer(template.transform, "White-hot blue core", 0.96f, 64f, 3.1f, true);
        ParticleSystem.MainModule coreMain = core.main;
        coreMain.startLifetime = new ParticleSystem.MinMaxCurve(0.09f, 0.2f);
        ParticleSystem.ShapeModule shape = core.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.23f;
        ParticleSystem trail = CreateLayer(template.transform, "Turbulent blue exhaust", 0.7f, 125f, 4.4f, false);
        ParticleSystem.MainModule trailMain = trail.main;
        trailMain.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.23f);
        ParticleSystem.ShapeModule trailShape = trail.shape;
        trailShape.angle = 25f;
        trailShape.radius = 0.18f;
        Light light = template.AddComponent<Light>();
        light.color = new Color(0.15f, 0.57f, 1f);
        light.range = 4.5f;
        light.intensity = 1.7f;
        light.shadows = LightShadows.None;
        GameObject ghost = PrefabAPI.InstantiateClone(template, "DALVEVIKBlueFireballGhost", false);
        Object.Destroy(template);
        return ghost;
    }

    private static ParticleSystem CreateLayer(Transform root, string label, float size,
        float rate, float speed, bool local) {
        GameObject objectForLayer = new(label);
        objectForLayer.transform.SetParent(root, false);
        // The 180° turn points emission backward relative to the ghost's forward direction.
        objectForLayer.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        ParticleSystem system = DALVEVIKBlazeAppearance.AddFlame(objectForLayer, size, rate, speed, local,
            DALVEVIKFireArt.BlueFlame);
        ParticleSystem.MainModule main = system.main;
        main.startColor = Color.white;
        main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        ParticleSystem.NoiseModule noise = system.noise;
        noise.enabled = true;
        // World-space exhaust gets more than twice the core's turbulence.
        noise.strength = local ? 0.39f : 0.82f;
        noise.frequency = 1.6f;
        noise.scrollSpeed = 1.1f;
        DALVEVIKFireArt.AnimateFlame(system, 1.18f);
        DALVEVIKFireArt.Cool(system, Color.white, new Color(0.25f, 0.65f, 1f), local ? 1f : 0.85f);
        return system;
    }
}
