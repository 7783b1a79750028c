/*
 * Enlarges a longsword model and gives its tip a glowing trail that starts switched off. Attach
 * then places the sword so its grip sits on a palm position with a given rotation.
 */
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    [System.Serializable]
    internal sealed class DALVEVIKLongswordMount
    {
        [SerializeField] internal Transform root, guard, tip;
        [SerializeField] private Vector3 gripOffset;
        [SerializeField] internal TrailRenderer trail;

        internal DALVEVIKLongswordMount(Transform root, Transform grip, Transform guard, Transform tip)
        {
            this.root = root; this.guard = guard; this.tip = tip;
            // The grip is stored in the root's local units, measured before the scale change;
            // Attach multiplies it by the current lossyScale to get the world offset.
            gripOffset = root.InverseTransformPoint(grip.position);
            root.localScale = Vector3.Scale(root.localScale, new Vector3(1.22f, 1.16f, 1.42f));

            trail = tip.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = DALVEVIKLightning.LineMaterial(true);
            trail.time = 0.135f; trail.startWidth = 0.084f; trail.endWidth = 0f;
            trail.startColor = new Color(0.67f, 0.89f, 1f, 0.6f); trail.endColor = new Color(0.25f, 0.46f, 1f, 0f);
            trail.minVertexDistance = 0.024f; trail.numCornerVertices = 2;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The trail stays off until a caller sets emitting.
            trail.receiveShadows = false; trail.emitting = false;
        }

        internal void Attach(Vector3 palm, Quaternion rotation)
        {
            root.SetPositionAndRotation(palm - rotation * Vector3.Scale(gripOffset, root.lossyScale), rotation);
        }
    }
}
