/*
 * Fires a single light ray attack partway through a 0.6-second hammer swing. The pose follows the
 * aim every tick; at 0.32 seconds the server fires the ray once; at 0.6 seconds the authority
 * returns to the main state, and OnExit clears the hammer pose.
 */
using ObbeZo;
using ObbeZo.Survivors.DALVEVIK.Components;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public sealed class HammerLightArc : EntityStates.BaseSkillState
    {
        bool fired;
        DALVEVIKMotion motion;
        public override void OnEnter()
        {
            base.OnEnter(); var model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            StartAimMode(0.78f, false);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); var ray = GetAimRay();
            // Progress is age over 0.6, the same span after which the state ends, so the pose
            // reaches its end as the state leaves; step 0 is passed.
            motion?.SampleHammer(Mathf.Clamp01(fixedAge / 0.6f), 0, ray.direction);
            // The fired flag keeps the attack to one shot, since later ticks also pass 0.32.
            if (!fired && fixedAge >= 0.32f)
            {
                fired = true;
                // The ray begins 0.75 units ahead of the core along the aim; range 52, radius 5.3,
                // coefficient 0.66.
                if (NetworkServer.active) DALVEVIKRadiance.RayAttack(characterBody,
                    characterBody.corePosition + ray.direction * 0.75f, ray,
                    52f, 5.3f, 0.66f, RollCrit(), DamageSource.Secondary);
            }
            if (isAuthority && fixedAge >= 0.6f) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.Skill;
        public override void OnExit()
        { motion?.FinishHammer(); base.OnExit(); }
    }
}
