/*
 * Records where a hammer's grip sits in its root's local space, so that the root can later be
 * placed with that grip on a palm point.
 */
using System;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	[Serializable] internal sealed class DALVEVIKHammerMount {
		[SerializeField] internal Transform root, support, head;
		[SerializeField] internal Vector3 gripOffset;

		internal DALVEVIKHammerMount(Transform root, Transform grip, Transform support, Transform head) {
			this.root = root;
			this.support = support;
			this.head = head;
			gripOffset = root.InverseTransformPoint(grip.position);
		}

		/// <summary>
		/// lossyScale restores world size to the unscaled local offset before it is rotated and
		/// subtracted from the palm.
		/// </summary>
		internal void Attach(Vector3 palm, Quaternion rotation)
			=> root.SetPositionAndRotation(palm - rotation * Vector3.Scale(gripOffset, root.lossyScale), rotation);
	}
}
