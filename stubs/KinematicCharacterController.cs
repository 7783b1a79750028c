// Stand-in for KinematicCharacterController (the motor under RoR2's CharacterMotor): not the real library.
using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        /// Seconds during which CharacterMotor must not snap to the ground; it counts this down.
        internal float mustUngroundTime;

        public void ForceUnground(float time = 0.1f) => mustUngroundTime = Mathf.Max(mustUngroundTime, time);
        public bool MustUnground() => mustUngroundTime > 0f;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
