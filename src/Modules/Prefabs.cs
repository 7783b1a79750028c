using RoR2;
using System;
using UnityEngine;

namespace ObbeZo.Modules
{
    internal static class Prefabs
    {
        /// <summary>Melee states find the group on the model by groupName; each transform becomes one hit box.</summary>
        internal static void SetupHitBoxGroup(GameObject modelObject, string groupName, Transform[] hitBoxTransforms)
        {
            HitBox[] hitBoxes = Array.ConvertAll(hitBoxTransforms, transform => transform.gameObject.AddComponent<HitBox>());
            HitBoxGroup group = modelObject.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = hitBoxes;
        }
    }
}
