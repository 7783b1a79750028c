using System.Collections.Generic;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
	/// <summary>
	/// Rebuilds the custom rig's base pose every frame after the Animator, then lets DALVEVIKMotion
	/// pose on top. DALVEVIKMotion edits the current pose relatively, so without this reset its
	/// edits would pile up from frame to frame.
	/// </summary>
	internal sealed class DALVEVIKPoseDriver : MonoBehaviour
	{
		// Serialized, because set-up runs once on the prefab and must survive Instantiate.
		[SerializeField] Transform[] rig, sources;
		[SerializeField] Vector3[] restPositions;
		[SerializeField] Quaternion[] restRotations, offsets;
		[SerializeField] DALVEVIKMotion motion;

		/// <summary>
		/// Call while the rig is in bind pose. A rig bone is driven by the template bone of the
		/// same name; the rest keep their bind pose. Returns the number of driven joints.
		/// </summary>
		internal int Configure(Transform root, Transform[] templateBones, Transform[] rigBones, DALVEVIKSpearRig spear,
			DALVEVIKLongswordMount sword, DALVEVIKHammerMount hammer)
		{
			var bones = new Dictionary<string, Transform>();
			foreach (Transform bone in rigBones) bones[bone.name] = bone;
			motion = gameObject.AddComponent<DALVEVIKMotion>();
			motion.Configure(root, bones, spear, sword, hammer);
			var templates = new Dictionary<string, Transform>();
			// The model root itself is no bone. The first bone of a name wins.
			foreach (Transform bone in templateBones)
				if (bone != root && !templates.ContainsKey(bone.name)) templates[bone.name] = bone;
			rig = rigBones;
			sources = new Transform[rig.Length];
			restPositions = new Vector3[rig.Length];
			restRotations = new Quaternion[rig.Length];
			offsets = new Quaternion[rig.Length];
			int driven = 0;
			for (int i = 0; i < rig.Length; i++)
			{
				restPositions[i] = rig[i].localPosition;
				restRotations[i] = rig[i].localRotation;
				if (!templates.TryGetValue(rig[i].name, out Transform source)) continue;
				sources[i] = source;
				// The rig bone keeps the turn it has from its template bone now, so both skeletons
				// may have different bone axes and the template at rest gives the bind pose.
				offsets[i] = Quaternion.Inverse(source.rotation) * rig[i].rotation;
				driven++;
			}
			return driven;
		}

		void LateUpdate()
		{
			// Parents come before children in the rig, so each world rotation is set under its
			// parent's final pose. Positions stay at rest: the template's proportions differ.
			if (rig == null) return;
			for (int i = 0; i < rig.Length; i++)
			{
				rig[i].localPosition = restPositions[i];
				if (sources[i]) rig[i].rotation = sources[i].rotation * offsets[i];
				else rig[i].localRotation = restRotations[i];
			}
			if (motion) motion.Animate(Time.deltaTime);
		}
	}
}
