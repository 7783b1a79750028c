/*
 * Dresses a model in fire. Configure builds a flame crown and four jet rigs on the hands and feet.
 * Present, given rank, flight, velocity and mode flags, then shows or hides each piece and tilts
 * the jets. Lightning or radiant mode hides the crown (rank 0) and the jets and draws a storm or
 * radiant aura instead, each created on first need and then reused. AddFlame is the shared
 * particle setup that the jets, their cinder and haze layers, and the awakening light build on.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    /// <summary>Blaze's flames: a fire crown on the head and flight jets under both hands and
    /// both feet.</summary>
    internal sealed class DALVEVIKBlazeAppearance : MonoBehaviour {
        [SerializeField] Transform model, head;
        [SerializeField] DALVEVIKFireCrown crown;
        [SerializeField] Transform[] thrusters;
        bool jetVisible;
        DALVEVIKStormAura storm;
        DALVEVIKRadiantAura light;
        internal void Configure(Transform modelRoot, System.Collections.Generic.Dictionary<string, Transform> bones) {
            // bones must hold Head, LeftHand, LeftFoot, RightHand and RightFoot; a missing key
            // throws at the indexer.
            model = modelRoot; head = bones["Head"];
            crown = DALVEVIKFireCrown.Create(model);
            var jets = new System.Collections.Generic.List<Transform>(4);
            // Thrusters end up as left hand, left foot, right hand, right foot, so the hands sit
            // at 0 and 2. DALVEVIKStormAura reads the palms at those indices.
            foreach (string side in new[] { "Left", "Right" }) {
                float sign = side == "Left" ? -1f : 1f;
                jets.Add(AttachJet(bones[side + "Hand"], "Palm thruster",
                    new Vector3(sign * 0.025f, -0.05f, 0f), 0.38f, 45f, 7.2f));
                jets.Add(AttachJet(bones[side + "Foot"], "Sole thruster",
                    new Vector3(0f, -0.055f, 0.07f), 0.43f, 49f, 8.4f));
            }
            thrusters = jets.ToArray();
        }

        internal void Present(int rank, bool flight, Vector3 velocity, bool lightning, float charge = 0f,
                bool radiant = false) {
            // Until Configure has run there is no crown, so Present does nothing.
            if (!crown) return;
            crown.Show(lightning || radiant ? 0 : rank, head, model);
            // Jets need a positive rank, flight, and neither lightning nor radiant mode.
            bool visible = rank > 0 && flight && !lightning && !radiant;
            // jetVisible caches the last state so SetActive runs only on a change. It starts
            // false, matching the jets AttachJet leaves inactive.
            if (jetVisible != visible) {
                jetVisible = visible;
                foreach (Transform jet in thrusters) jet.gameObject.SetActive(visible);
            }
            // The two aura branches are independent, so with both flags set both auras draw.
            if (lightning && rank > 0) {
                if (storm == null) storm = new DALVEVIKStormAura(model);
                storm.Draw(head, thrusters, rank, flight, velocity, charge);
            } else storm?.Hide();
            if (radiant && rank > 0) {
                if (light == null) light = new DALVEVIKRadiantAura(model);
                light.Draw(head, thrusters, rank, flight, velocity, charge);
            } else light?.Hide();
            if (!visible) return;
            // Jets lean against horizontal motion at 0.044 per unit of speed, capped at 0.82: 10
            // units/s gives 0.44, and speeds above about 18.6 hit the cap. All four jets take the
            // one world rotation.
            Vector3 drag = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(velocity, Vector3.up) * 0.044f, 0.82f);
            Quaternion down = RoR2.Util.QuaternionSafeLookRotation(Vector3.down - drag);
            foreach (Transform jet in thrusters) jet.rotation = down;
        }

        Transform AttachJet(Transform bone, string label, Vector3 offset, float size, float rate, float speed) {
            GameObject root = new GameObject(label);
            root.transform.SetParent(bone, false);
            // The offset is in model space, scaled through TransformVector and added to the bone's
            // world position; the nozzle starts pointing straight down.
            root.transform.SetPositionAndRotation(bone.position + model.TransformVector(offset),
                RoR2.Util.QuaternionSafeLookRotation(Vector3.down));
            ParticleSystem flame = AddFlame(root, size, rate, speed, false, DALVEVIKFireArt.Flame);
            var main = flame.main; main.startColor = Color.white;
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.9f, 0.9f);
            DALVEVIKFireArt.AnimateFlame(flame, 0.8f);
            DALVEVIKFireArt.Cool(flame, Color.white, new Color(0.80f, 0.33f, 0.11f), 0.96f);
            var wind = flame.noise; wind.enabled = true; wind.strength = 0.37f;
            wind.frequency = 1.7f; wind.scrollSpeed = 1.3f;
            GameObject cinderRoot = new GameObject("Trailing cinders");
            cinderRoot.transform.SetParent(root.transform, false);
            // Cinders are a smaller, sparser, faster spark layer (23% size, 22% rate, 122% speed),
            // and the haze is a larger, slower smoke layer. A palm jet at 45 per second gets about
            // 9.9 cinders and 7.65 haze particles per second.
            ParticleSystem cinders = AddFlame(cinderRoot, size * 0.23f, rate * 0.22f, speed * 1.22f,
                false, DALVEVIKFireArt.Spark);
            cinders.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.037f;
            DALVEVIKFireArt.Cool(cinders, Color.white, new Color(1f, 0.33f, 0.07f), 0.93f);
            GameObject hazeRoot = new GameObject("Warm exhaust haze");
            hazeRoot.transform.SetParent(root.transform, false);
            ParticleSystem haze = AddFlame(hazeRoot, size * 1.4f, rate * 0.17f, speed * 0.56f,
                false, DALVEVIKFireArt.Smoke);
            var hazeMain = haze.main; hazeMain.startColor = Color.white; hazeMain.startLifetime =
                new ParticleSystem.MinMaxCurve(0.44f, 0.72f);
            DALVEVIKFireArt.Cool(haze, new Color(0.6f, 0.47f, 0.37f), new Color(0.39f, 0.35f, 0.31f), 0.34f);
            // The jet stays inactive until Present turns it on.
            root.SetActive(false);
            return root.transform;
        }

        internal static ParticleSystem AddFlame(GameObject root, float size, float rate, float speed,
                bool local, Material material = null) {
            ParticleSystem system = root.AddComponent<ParticleSystem>();
            // Cleared straight after being added so it starts empty; it is configured and then
            // played at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true; main.playOnAwake = true;
            // World space leaves emitted particles behind as the parent moves, giving moving jets
            // a trail; local keeps them attached.
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = 95;
            // Start size and speed vary between 0.58–1.24 and 0.68–1.20 of the given values. The
            // orange-to-yellow start color is a default that the callers here replace.
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.58f, size * 1.24f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.68f, speed * 1.20f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.20f, 0.55f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.40f, 0.075f), new Color(1f, 0.89f, 0.45f));
            var emission = system.emission; emission.rateOverTime = rate;
            var shape = system.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 15f; shape.radius = size * 0.21f;
            var sizeOverLifetime = system.sizeOverLifetime; sizeOverLifetime.enabled = true;
            // Each particle swells from 38% to full size by 17% of its life, then shrinks to 5%.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0.00f, 0.38f), new Keyframe(0.17f, 1.00f), new Keyframe(1.00f, 0.05f)));
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            // With no material given, the asset's blaze flame material is used.
            renderer.sharedMaterial = material != null ? material : DALVEVIKAssets.blazeFlameMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.maxParticleSize = 0.24f;
            system.Play();
            return system;
        }
    }
}
