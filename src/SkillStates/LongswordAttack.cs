/*
 * Shared base for longsword states. It finds the motion component on entry, supplies the attack
 * origin, scales durations by attack speed, forwards poses, and finishes the longsword pose on
 * exit; only Skill priority or higher can interrupt it.
 */
using ObbeZo;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public abstract class LongswordAttack : BaseSkillState
    {
        /// <summary>
        /// The sword tip is used when a motion component exists, and the body's core otherwise.
        /// </summary>
        protected Vector3 Origin => motion ? motion.LongswordTip : characterBody.corePosition;
        DALVEVIKMotion motion;
        public override void OnEnter() { base.OnEnter(); Transform model = GetModelTransform(); motion = model ? model.GetComponent<DALVEVIKMotion>() : null; }
        /// <summary>
        /// The duration is divided by the square root of attack speed, which is floored at 0.1, and
        /// never drops below the minimum; 1 second at attack speed 4 gives 0.5.
        /// </summary>
        protected float ScaledDuration(float seconds, float minimum) => Mathf.Max(minimum, seconds / Mathf.Sqrt(Mathf.Max(attackSpeedStat, .1f)));
        protected void Pose(float phase, bool ranged, float charge = 0f) { if (motion) motion.SampleLongsword(phase, GetAimRay().direction, ranged, charge); }
        public override void OnExit() { if (motion) motion.FinishLongsword(); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
