using RoR2;
using UnityEngine;

namespace ObbeZo.Modules
{
    internal static class Prefabs
    {
        /// <summary>Melee states find the group on the model by groupName; each transform becomes one hit box.</summary>
        internal static HitBoxGroup SetupHitBoxGroup(GameObject modelObject, string groupName, params Transform[] hitBoxTransforms)
        {
            HitBox[] hitBoxes = new HitBox[hitBoxTransforms.Length];
            for (int i = 0; i < hitBoxes.Length; i++)
            {
                hitBoxes[i] = hitBoxTransforms[i].GetComponent<HitBox>();
                if (!hitBoxes[i]) hitBoxes[i] = hitBoxTransforms[i].gameObject.AddComponent<HitBox>();
            }
            HitBoxGroup group = modelObject.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = hitBoxes;
            return group;
        }
    }
}
