/*
 * Transformed light beam firing six damage pulses. Pulses start 0.24 seconds after entry and come
 * every 0.132 seconds. On each pulse the server fires a ray attack, but only while the
 * transformation rank is above zero. Crit is rolled once on entry, so all pulses share it.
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
    public sealed class RadiantBeam : BlazeCombatState
    {
        const float WarmUp = 0.24f, Interval = 0.132f;
        const int PulseCount = 6;
        bool critical;

        public override void OnEnter()
        {
            base.OnEnter();
            Begin(1.16f, false);
            if (NetworkServer.active) critical = RollCrit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            motion?.SampleBlazeMove(this, 6, Phase);
            // Pulse n (strikes counted from 0) is due at 0.24 + 0.132 × n, so the sixth comes at
            // 0.9 seconds; strikes advances even at rank zero, which keeps the schedule without
            // dealing damage.
            if (strikes < PulseCount && fixedAge >= WarmUp + Interval * strikes)
            {
                strikes++;
                if (NetworkServer.active && DALVEVIKTransformation.Rank(characterBody) > 0)
                {
                    var ray = GetAimRay();
                    // Without a motion component the muzzle is 0.52 units ahead of the core along
                    // the aim.
                    var muzzle = motion ? motion.RadiantMuzzle
                        : characterBody.corePosition + ray.direction * 0.52f;
                    // Each pulse has range 94, radius 3 and coefficient 0.85.
                    DALVEVIKRadiance.RayAttack(characterBody, muzzle, ray, 94f,
                        3f, 0.85f, critical, DamageSource.Primary);
                    if (strikes == PulseCount)
                        Log.Info("DALVEVIK transformed light beam completed all six damage pulses.");
                }
            }
            ReturnWhenDone();
        }
    }
}
