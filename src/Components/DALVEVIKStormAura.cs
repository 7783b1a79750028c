/*
 * Draws the storm-mode lightning around a model. One root under the model holds eight crown arcs,
 * four jet arcs, two hand arcs and a flickering light. Draw repositions all of them on each call,
 * and Hide just deactivates the root. It reads the head and the thruster array built by the blaze
 * appearance, and arc shapes are reseeded 26 times a second from Time.time.
 */
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    /// <summary>Ignition's craft: electricity humming around the crown, arcing through all four
    /// flight jets, and forming in both hands while Electrocute is charged. The crown grows
    /// gently with rank.</summary>
    internal sealed class DALVEVIKStormAura {
        readonly Transform root;
        readonly Light light;
        readonly LightningChannel[] crown = new LightningChannel[8];
        readonly LightningChannel[] jets = new LightningChannel[4];
        readonly LightningChannel[] hands = new LightningChannel[2];
        internal DALVEVIKStormAura(Transform parent) {
            root = new GameObject("Ignition lightning").transform;
            root.SetParent(parent, false);
            for (int i = 0; i < crown.Length; i++)
                crown[i] = new LightningChannel(root, 10, true, false, false);
            for (int i = 0; i < jets.Length; i++)
                jets[i] = new LightningChannel(root, 12, true, false, false);
            for (int i = 0; i < hands.Length; i++)
                hands[i] = new LightningChannel(root, 10, true, false, false);
            light = DALVEVIKLightning.AddLight(root, 3.4f);
        }
        /// <summary>
        /// The root check also covers the object having been destroyed along with its parent.
        /// </summary>
        internal void Hide() { if (root && root.gameObject.activeSelf) root.gameObject.SetActive(false); }

        internal void Draw(Transform head, Transform[] thrusters, int rank, bool flight,
                Vector3 velocity, float charge) {
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            Vector3 up = root.up;
            Vector3 center = head.position + up * 0.3f;
            // Growth is logarithmic, then squashed, so the crown nears but never reaches radius
            // 0.71 or lift 0.76. Rank 1 gives radius ≈ 0.44 and lift ≈ 0.39; rank 10 gives about
            // 0.55 and 0.53.
            float growth = Mathf.Log(1f + rank);
            float radius = 0.34f + 0.37f * growth / (1.85f + growth);
            float lift = 0.25f + 0.51f * growth / (1.90f + growth);
            int phase = (int)(Time.time * 26f);
            for (int i = 0; i < crown.Length; i++) {
                float angle = i * Mathf.PI * 2f / crown.Length;
                Vector3 outward = root.right * Mathf.Cos(angle) + root.forward * Mathf.Sin(angle);
                Vector3 around = Vector3.Cross(up, outward);
                Vector3 from = center + outward * radius;
                // Arcs rise alternately tall and short, pulled slightly inward and along the ring.
                Vector3 to = center + outward * radius * 0.84f + around * 0.15f
                    + up * (lift * (i % 2 == 0 ? 1.42f : 0.71f));
                crown[i].Draw(from, to, 0.105f, 0.035f, 0.56f + 0.40f * DALVEVIKLightning.Jitter(phase + i * 43), phase + i * 67, 1f);
            }
            light.transform.position = center;
            light.intensity = 0.55f + 0.22f * DALVEVIKLightning.Jitter(phase);
            Vector3 drag = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(velocity, up) * 0.045f, 0.85f);
            for (int i = 0; i < jets.Length; i++) {
                // Needs at least four thrusters, with the palms at 0 and 2 as DALVEVIKBlazeAppearance
                // orders them.
                Vector3 nozzle = thrusters[i].position;
                // On the ground each jet arc collapses to the nozzle with a zero brightness
                // argument; in flight it hangs about 1.2 units plus a jittered extra below the
                // nozzle, shifted against the motion.
                Vector3 to = flight ? nozzle - up * (1.2f + 0.55f * DALVEVIKLightning.Jitter(phase + i)) - drag : nozzle;
                jets[i].Draw(nozzle, to, 0.21f, 0.065f, flight ? 0.83f : 0f, i * 69 + phase, 1f);
            }
            for (int h = 0; h < hands.Length; h++) {
                Vector3 palm = thrusters[h * 2].position;
                Vector3 side = root.right * (h == 0 ? -1f : 1f);
                // Each hand arc runs from just inside the palm outward and forward, and its
                // brightness argument comes from charge.
                hands[h].Draw(palm - side * 0.11f, palm + side * 0.23f + root.forward * 0.38f,
                    0.14f, 0.04f, charge, phase + h * 31, 1f);
            }
        }
    }
}
