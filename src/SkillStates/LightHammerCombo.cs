/*
 * Runs one step of a three-step hammer combo, with the step set through SetStep. Each step drives
 * the hammer pose over a duration scaled by attack speed. When progress reaches Contact, the
 * server does one slam blast to the side of or ahead of the feet. Step 2 is a larger finisher and
 * also launches a traveling ground wave when the slam point found ground. Step and heading are
 * serialized so each copy of the state uses the same pose and slam values.
 */
using ObbeZo;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ObbeZo.Survivors.DALVEVIK.SkillStates
{
    public sealed class LightHammerCombo : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        internal const float Contact = 0.53f, SlamRadius = 14f, FinisherRadius = 24f;
        DALVEVIKMotion motion;
        int step;
        float duration;
        bool impacted;
        Vector3 heading;

        /// <summary>
        /// Out-of-range steps are clamped, so -1 becomes 0 and 5 becomes 2.
        /// </summary>
        public void SetStep(int value) => step = Mathf.Clamp(value, 0, 2);

        public override void OnEnter()
        {
            base.OnEnter();
            // A heading that is already set is kept; only a near-zero one is derived from the aim
            // direction, with the body's forward passed to Planar.
            if (heading.sqrMagnitude < 0.01f)
                heading = DALVEVIKRadiance.Planar(GetAimRay().direction, transform.forward);
            var model = GetModelTransform();
            motion = model ? model.GetComponent<DALVEVIKMotion>() : null;
            // Base times of 0.64, 0.70 and 0.96 are divided by the square root of attack speed;
            // step 0 at attack speed 4 gives 0.32, which is raised to the 0.39 floor.
            duration = Mathf.Max(0.39f, (step == 2 ? 0.96f : step == 0 ? 0.64f : 0.70f)
                / Mathf.Sqrt(attackSpeedStat));
            StartAimMode(duration + 0.2f, false);
            motion?.SampleHammer(0f, step, heading);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = Mathf.Clamp01(fixedAge / duration);
            motion?.SampleHammer(t, step, heading);
            // The impacted flag limits each state to one slam.
            if (!impacted && t >= Contact)
            {
                impacted = true;
                if (NetworkServer.active) Slam();
            }
            if (isAuthority && t >= 1f) outer.SetNextStateToMain();
        }

        void Slam()
        {
            bool finisher = step == 2;
            // The side vector is horizontal and perpendicular to the heading: step 0 shifts the
            // slam 0.78 units one way, step 1 shifts it 0.78 the other way, and the finisher stays
            // centered but lands 3.15 ahead instead of 2.58.
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            Vector3 center;
            // The blast uses center whatever TryGround returns; the return value only decides
            // whether the ground wave launches.
            bool grounded = DALVEVIKRadiance.TryGround(characterBody.footPosition
                + heading * (finisher ? 3.15f : 2.58f)
                + side * (finisher ? 0f : step == 0 ? 0.78f : -0.78f), out center, 12f);
            bool crit = RollCrit();
            float radius = finisher ? FinisherRadius : SlamRadius;
            DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Impact, center, heading, radius, finisher ? 0.56f : 0.35f);
            // The finisher uses coefficient 8.8 and force 770; steps 0 and 1 use 3.65 and 410.
            int hit = DALVEVIKRadiance.Hit(characterBody, center, radius, finisher ? 8.8f : 3.65f,
                crit, DamageSource.Primary, finisher ? 770f : 410f);
            if (finisher && grounded)
                DALVEVIKLightGroundWave.Launch(characterBody, center, heading, 18, 4.75f, crit,
                    DamageSource.Primary, 5.6f);
            Log.Info($"DALVEVIK light hammer slam {step + 1} hit {hit} targets; traveling ground light: {finisher && grounded}.");
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge / duration < 0.79f ? InterruptPriority.Skill : InterruptPriority.Any;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step fits in a byte because SetStep keeps it between 0 and 2.
            writer.Write((byte)step);
            writer.Write(heading);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte();
            heading = reader.ReadVector3();
        }

        public override void OnExit()
        {
            motion?.FinishHammer();
            base.OnExit();
        }
    }
}
