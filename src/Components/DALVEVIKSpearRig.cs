/*
 * Holds a pike's key points as offsets in mount space and computes the pike's pose for a
 * three-step attack. Steps 0 and 1 are mirrored horizontal sweeps, and step 2 is an overhead slam.
 * Swing and Slam pick a hand position and an orientation, then move the pose back by the rotated
 * pivot offset so the pivot lands in the hand. The blade, heel and grip helpers and PositionHitBox
 * all reuse that pose, through Offset, which applies the mount's scale and a rotation.
 */
using System;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    /// <summary>Authored two-hand Dragoon-pike state, used for both its carry pose and finishing swing.</summary>
    [Serializable]
    internal sealed class DALVEVIKSpearRig
    {
        [SerializeField] internal Transform mount, carry;
        [SerializeField] private Transform hitBox;
        /// <summary>
        /// These are captured once in the constructor, in mount-local space, and are later scaled
        /// by mount.lossyScale and rotated by a pose.
        /// </summary>
        [SerializeField] private Vector3 pivotLocal, bladeLocal, leadLocal, supportLocal, heelLocal;
        /// <summary>
        /// The grips are read live from the lead and support transforms, not from the captured
        /// local offsets.
        /// </summary>
        internal Vector3 LeadGrip => lead.position; internal Vector3 SupportGrip => support.position;
        [SerializeField] private Transform lead, support;

        /// <summary>
        /// These are points on a normalized 0–1 attack timeline. Sweeps ease between .24 and .75,
        /// the slam eases from .41 to SlamContact, and HitEnd starts the slam's impact
        /// follow-through.
        /// </summary>
        internal const float StrikeStart = .24f, StrikeEnd = .75f, HitStart = .28f, HitEnd = .72f, SlamContact = .6f;

        internal DALVEVIKSpearRig(Transform mount, Transform carry, Transform pivot, Transform lead, Transform support,
            Transform blade, Bounds bounds, Transform hitBox)
        {
            this.mount = mount;
            this.carry = carry;
            this.hitBox = hitBox;
            this.lead = lead;
            this.support = support;
            // The offsets reflect where these transforms sit relative to the mount at construction
            // time.
            pivotLocal = mount.InverseTransformPoint(pivot.position);
            bladeLocal = mount.InverseTransformPoint(blade.position);
            leadLocal = mount.InverseTransformPoint(lead.position);
            supportLocal = mount.InverseTransformPoint(support.position);
            // The heel keeps the pivot's x and z but takes bounds.min.y as its local height.
            heelLocal = new Vector3(pivotLocal.x, bounds.min.y, pivotLocal.z);
        }

        internal void FollowHand(Quaternion rotation)
        {
            mount.SetPositionAndRotation(carry.position, rotation);
        }

        internal static bool IsSlam(int step) => step == 2;

        /// <summary>
        /// For a sweep, progress .495 maps to InverseLerp(.24, .75) = .5, which smoothsteps to .5.
        /// Values below the start clamp to 0 and values above the end clamp to 1.
        /// </summary>
        internal static float Stroke(float progress, int step) => IsSlam(step)
            ? Ease(0.41f, SlamContact, progress) : Ease(StrikeStart, StrikeEnd, progress);

        private static float Ease(float start, float end, float progress) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, progress));

        internal static Quaternion Orient(Transform model, Vector3 axis, float roll = 0f)
        {
            axis.Normalize();
            var down = Vector3.ProjectOnPlane(-model.up, axis);
            // When the model's down direction is nearly parallel to the axis, its projection
            // shrinks toward zero, so model.forward is used instead.
            if (down.sqrMagnitude < .001f) down = model.forward;
            // The result's up points along the axis, its forward is the projected down, and roll
            // then turns it about the axis.
            return Quaternion.AngleAxis(roll, axis) * Quaternion.LookRotation(down, axis);
        }

        internal Pose Swing(Transform model, float progress, int step, Vector3 aim, out float twist)
        {
            // Yaw comes from the horizontal aim and is clamped to ±45°. Pitch uses the raw aim.y
            // component, clamped to ±.48.
            float yaw = Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -45f, 45f);
            float pitch = Mathf.Clamp(aim.y, -.48f, .48f);
            float stroke = Stroke(progress, step);
            if (IsSlam(step)) return Slam(model, progress, stroke, yaw, out twist);
            float direction = step == 0 ? 1f : -1f;
            float wave = Mathf.Sin(stroke * Mathf.PI);
            // For step 0 the angle runs from yaw+120° to yaw−102°, a 222° arc. Step 1 runs the
            // same arc mirrored.
            float angle = yaw + direction * Mathf.Lerp(120f, -102f, stroke);
            float height = pitch * .38f + Mathf.Lerp(step == 0 ? .82f : .7f, step == 0 ? -.46f : -.36f, stroke);
            var blade = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, height, 1f);
            // The roll runs from −18° to +18° across the stroke, with its sign flipped for the
            // mirrored step.
            var rotation = Orient(model, model.TransformDirection(blade), 18f * direction * (2f * stroke - 1f));
            // The hand crosses the body (x .32 → −.21, mirrored for step 1) and drops in height.
            // Its reach peaks mid-stroke through the sine wave.
            var hand = new Vector3(direction * Mathf.Lerp(.32f, -.21f, stroke),
                Mathf.Lerp(step == 0 ? 1.69f : 1.64f, 1.21f, stroke) + .065f * pitch, .32f + .27f * wave + .17f * stroke);
            var world = model.TransformPoint(Quaternion.Euler(0f, yaw * .27f, 0f) * hand);
            twist = direction * Mathf.Lerp(48f, -40f, stroke) + yaw * .22f;
            // Subtracting the rotated pivot offset places the pivot, rather than the mount origin,
            // at the hand.
            return new Pose(world - Offset(rotation, pivotLocal), rotation);
        }

        /// <summary>Overhead blade backhand, wind-up and vertical hammer into the floor centre.</summary>
        private Pose Slam(Transform model, float progress, float stroke, float yaw, out float twist)
        {
            // Impact only starts after HitEnd (.72), well after contact at .6. It adds 10° of
            // extra lift, raises the hand by .15 and pulls it back by .12.
            float impact = Ease(HitEnd, .86f, progress);
            // The raise angle goes from 109° overhead down to −32°.
            float raise = (Mathf.Lerp(109f, -32f, stroke) + 10f * impact) * Mathf.Deg2Rad;
            float b = Mathf.Sin(raise), c = Mathf.Cos(raise);
            var lean = Quaternion.Euler(0f, yaw, 0f);
            // The outward and bladeDown vectors are perpendicular, because (0,b,c)·(0,−c,b) = 0,
            // so LookRotation gets a valid frame.
            var outward = model.TransformDirection(lean * new Vector3(0f, b, c));
            var bladeDown = model.TransformDirection(lean * new Vector3(0f, -c, b));
            var rotation = Quaternion.AngleAxis(Mathf.Lerp(-19f, 9f, stroke), outward) *
                Quaternion.LookRotation(bladeDown, outward);
            var handLocal = new Vector3(Mathf.Lerp(.18f, .03f, stroke),
                Mathf.Lerp(1.84f, 1.01f, stroke) + .15f * impact,
                Mathf.Lerp(.25f, .55f, stroke) - .12f * impact);
            twist = Mathf.Lerp(17f, -9f, stroke) + yaw * .22f;
            return new Pose(model.TransformPoint(lean * handLocal) - Offset(rotation, pivotLocal), rotation);
        }

        internal Vector3 GripOffset(Quaternion rotation, bool isLead) => Offset(rotation, isLead ? leadLocal : supportLocal);
        internal Vector3 BladePosition(Pose pose) => pose.position + Offset(pose.rotation, bladeLocal);
        internal Vector3 HeelPosition(Pose pose) => pose.position + Offset(pose.rotation, heelLocal);

        /// <summary>Aligns the hit box with the pike axis at the given pose.</summary>
        internal void PositionHitBox(Pose pose, Transform model)
        {
            if (!hitBox) return;
            // The box is measured from the pivot point, and its center sits 71% of the way toward
            // the blade.
            var heel = pose.position + Offset(pose.rotation, pivotLocal);
            var blade = BladePosition(pose) - heel;
            hitBox.position = heel + blade * .71f;
            hitBox.rotation = Quaternion.LookRotation(blade, model.up);
            // Only the depth follows the pike's length, converted to the model's z scale and
            // shortened to 69%. Width and height are fixed.
            hitBox.localScale = new Vector3(.66f, .72f, blade.magnitude / model.lossyScale.z * .69f);
        }

        /// <summary>
        /// The result has no position component, so callers add pose.position themselves.
        /// </summary>
        private Vector3 Offset(Quaternion rotation, Vector3 local) =>
            rotation * Vector3.Scale(local, mount.lossyScale);
    }
}
