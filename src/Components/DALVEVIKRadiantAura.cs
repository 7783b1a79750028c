/*
 * Builds one halo ring, seven crown rays and four thruster jets as line strips under a parent
 * transform. Each Draw call re-enables the strips and rewrites their points in the parent's local
 * space. The strips are placed around a head transform and the thruster transforms. Their size
 * grows with the logarithm of rank, and their brightness pulses with time and charge. Hide
 * switches every strip off until the next Draw.
 */
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    internal sealed class DALVEVIKRadiantAura
    {
        private readonly Transform parent;
        private readonly LineRenderer halo;
        private readonly LineRenderer[] rays = new LineRenderer[7];
        /// <summary>
        /// Jet i is placed at thrusters[i] while flying, so the thrusters array must hold at least
        /// four entries then.
        /// </summary>
        private readonly LineRenderer[] jets = new LineRenderer[4];

        internal DALVEVIKRadiantAura(Transform parent)
        {
            this.parent = parent;
            halo = DALVEVIKRadiance.Strip(parent, "Ignition light halo", 48, true);
            for (int i = 0; i < rays.Length; i++)
                rays[i] = DALVEVIKRadiance.Strip(parent, "Ignition crown ray", 4, false);
            for (int i = 0; i < jets.Length; i++)
                jets[i] = DALVEVIKRadiance.Strip(parent, "Ignition light jet", 4, false);
        }

        internal void Draw(Transform head, Transform[] thrusters, int rank, bool flying, Vector3 velocity, float charge)
        {
            // Rank 0 gives growth 0, so the radius is .33 and the height is .29. Rank 1 gives ln 2
            // ≈ .693, so the radius is about .46.
            float growth = Mathf.Log(rank + 1f);
            float radius = 0.33f + growth * 0.19f;
            float height = 0.29f + growth * 0.17f;
            // Every point below is built in the parent's local space, starting from this center.
            Vector3 center = parent.InverseTransformPoint(head.position) + Vector3.up * height;
            // The sine swings the value between .52 and .88, and a charge of 1 adds .12 on top.
            float intensity = 0.7f + 0.18f * Mathf.Sin(Time.time * 5.2f) + charge * 0.12f;
            halo.enabled = true;
            DALVEVIKRadiance.Paint(halo, DALVEVIKRadiance.WhiteGold, intensity, 0.051f + radius * 0.025f);
            for (int i = 0; i < halo.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / halo.positionCount;
                halo.SetPosition(i, center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
            }

            for (int i = 0; i < rays.Length; i++)
            {
                // The crown turns at .48 radians per second, and the rays stay evenly spaced
                // around it.
                float angle = i * Mathf.PI * 2f / rays.Length + Time.time * 0.48f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                LineRenderer ray = rays[i];
                ray.enabled = true;
                DALVEVIKRadiance.Paint(ray, i % 2 == 0 ? DALVEVIKRadiance.WhiteGold : DALVEVIKRadiance.Amber, intensity, 0.035f);
                // The four points set here match the four-point strips: each ray curves outward
                // and upward from .76r just below the ring to 1.4r at 1.12r above it.
                ray.SetPosition(0, center + direction * radius * 0.76f - Vector3.up * 0.045f);
                ray.SetPosition(1, center + direction * radius * 1.07f + Vector3.up * radius * 0.28f);
                ray.SetPosition(2, center + direction * radius * 1.26f + Vector3.up * radius * 0.71f);
                ray.SetPosition(3, center + direction * radius * 1.4f + Vector3.up * radius * 1.12f);
            }

            // Jets lean against the local velocity, with the lean clamped to .78. A speed of 30
            // reaches that limit (30 × .026 = .78), so faster motion tilts them no further.
            Vector3 exhaust = Vector3.down - Vector3.ClampMagnitude(parent.InverseTransformDirection(velocity) * 0.026f, 0.78f);
            for (int i = 0; i < jets.Length; i++)
            {
                LineRenderer jet = jets[i];
                // When not flying, the jets are switched off and the thrusters array is never
                // read.
                jet.enabled = flying;
                if (!flying) continue;
                Vector3 start = parent.InverseTransformPoint(thrusters[i].position);
                DALVEVIKRadiance.Paint(jet, i < 2 ? DALVEVIKRadiance.WhiteGold : DALVEVIKRadiance.Amber, intensity, 0.14f);
                // Point p sits p steps along the exhaust direction. At rank 0 a step is .32 + .33
                // × .30 ≈ .42.
                for (int p = 0; p < jet.positionCount; p++)
                    jet.SetPosition(p, start + exhaust * p * (0.32f + radius * 0.30f));
            }
        }

        internal void Hide()
        {
            halo.enabled = false;
            foreach (var ray in rays) ray.enabled = false;
            foreach (var jet in jets) jet.enabled = false;
        }
    }
}
