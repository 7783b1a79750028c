// Stand-in for R2API's PrefabAPI: not the real R2API.
using UnityEngine;

namespace R2API
{
    public static partial class PrefabAPI
    {
        /// An inert copy (a prefab): no messages and not part of the scene until Object.Instantiate copies it.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true) => Engine.CloneInert(g, nameToSet);
    }
}
