/*
 * Adds procedural posing on top of whatever pose the skeleton already holds, through rotations,
 * hip offsets and two-bone IK reaches written as model-space offsets and blended by Ease weights.
 * Skill states push progress in through the Sample and Finish calls, which only store phase
 * fields, and Animate(dt) reads them later to pick one branch: the awakening scene, the powered
 * brawler moves, the hammer, the longsword, or the spear with its throw and dome. Configure must
 * run before any of this, because it caches the bones, builds the Limb solvers and measures the
 * rest values that the other methods read. On the spear path the weapon mount is also fitted to
 * arm reach, kept out of the torso and snapped to the ground on slams, and the solved pose places
 * hit boxes and slam impacts for the attack states.
 */
using System;
using System.Collections.Generic;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using EntityStates;
using RoR2;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
	/// <summary>
	/// Serialized fields are filled by Configure; the rest are runtime animation state written by
	/// the Sample and Finish calls and by the blends inside Animate.
	/// </summary>
	public sealed class DALVEVIKMotion : MonoBehaviour
	{
		[SerializeField] DALVEVIKBlazeAppearance blazeAppearance;
		/// <summary>
		/// The state instance that last sampled a blaze move; null means no blaze pose is layered,
		/// and Animate skips AnimateBrawler's move switch.
		/// </summary>
		EntityState blazeState;
		/// <summary>
		/// Picks the pose in AnimateBrawler's switch: 0 and 1 are the right and left fireball, 2
		/// ground slam, 3 dragon, 4 dash, 5 twin dragons, 6 radiant beam; any other value poses
		/// nothing.
		/// </summary>
		int blazeMove;
		float blazePhase;

		[SerializeField] DALVEVIKHammerMount hammer;
		bool hammerAttack;
		int hammerStep;
		float hammerPhase;
		/// <summary>
		/// Eases toward 1 while hammerAttack is set and back to 0 once it clears, so a swing fades
		/// in and out instead of snapping.
		/// </summary>
		float hammerBlend;
		Vector3 hammerAim;

		[SerializeField] DALVEVIKLongswordMount longsword;
		LightningChannel swordVoltage, swordChargeArc;
		/// <summary>
		/// swordCharge is the target value from the skill state; swordChargeBlend chases it at 7
		/// per second and sizes the voltage and charge-arc effects.
		/// </summary>
		float swordPhase,swordBlend,swordCharge,swordChargeBlend;
		bool swordAttack,swordCast;
		Vector3 swordAim;

		internal void SampleBlazeMove(EntityState state, int move, float progress)
		{
			// While the body machine runs a ground slam, dash or twin dragonfall, samples from any
			// other state are dropped, so a concurrent state cannot overwrite the move that owns
			// the body; with no body machine the guard is skipped.
			if (bodyState && (bodyState.state is BlazeGroundSlam || bodyState.state is BlazeDash || bodyState.state is TwinDragonfall) && bodyState.state != state) return; blazeState = state;
			blazeMove = move;
			blazePhase = progress;
		}

		internal void FinishBlazeMove(EntityState state)
		{
			// Comparing by instance means a late finish from an earlier state cannot clear a newer
			// move that has already taken over.
			if (blazeState == state) blazeState = null;
		}

		/// <summary>
		/// Launch point is the chosen hand's position pushed 0.12 units along model forward, so it
		/// sits just in front of the palm.
		/// </summary>
		internal Vector3 FireballOrigin(bool rightHand) => (rightHand ? rightArm.end : leftArm.end).position + model.forward * 0.12f;

		void AnimateBrawler(bool flying)
		{
			// The flight pose or the cast guard goes in first and the move pose is layered on top;
			// the guard weight is 0.54 at a stand and drops to 0 at full gait.
			if (flying) {
				ApplyFlightPose();
			} else if (blazeState is BlazeFireball || blazeState is HeavenlyDragon) {
				GuardArms(0.54f * (1f - gait));
			}
			if (blazeState == null) return;
			// recover stays 1 until phase 0.79 and eases to 0 by 0.99; the move poses multiply
			// their weights by it so the body lets go at the end, except PoseDash, which has its
			// own fade.
			float age = blazePhase, recover = 1f - Ease(0.79f, 0.99f, age);
			switch (blazeMove) {
				// Moves 0 and 1 share one routine; swapping caster and brace limbs and flipping
				// the side sign mirrors the whole pose.
				case 0: CastFireball(rightArm, leftArm, 1f, age, recover, flying); break;
				case 1: CastFireball(leftArm, rightArm, -1f, age, recover, flying); break;
				case 2: PoseGroundSlam(age, recover); break;
				case 3: CastDragon(age, recover, flying); break;
				case 4: PoseDash(age); break;
				case 5: CallTwinDragons(age, recover, flying); break;
				case 6: CastRadiantBeam(age, recover, flying); break;
			}
		}

		void CastRadiantBeam(float phase, float recovery, bool flying)
		{
			// Arms are driven by prepare alone, so they lift to the charge point before release
			// starts; the stance and chest lean also wait for release through weight.
			float prepare = Ease(0f, 0.21f, phase) * recovery;
			float release = Ease(0.12f, 0.28f, phase);
			float weight = prepare * release;
			if (!flying) PlantStance(weight * 0.78f, -0.035f);
			chest.rotation = Quaternion.AngleAxis(10f * weight, model.right) * chest.rotation;
			float aim = AimPitch() * 0.22f;
			// Hands travel from a low charge hold to 0.73 units ahead; aim pitch raises the end
			// point by up to 0.22, e.g. aiming straight up lifts it from 0.13 to 0.35.
			Vector3 charge = Vector3.Lerp(new Vector3(0.23f, 0.18f, 0.24f), new Vector3(0.13f, 0.13f + aim, 0.73f), release);
			ReachArm(leftArm, -1f, new Vector3(-charge.x, charge.y, charge.z), prepare);
			ReachArm(rightArm, 1f, charge, prepare);
		}

		void ApplyFlightPose()
		{
			Vector3 flightVelocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
			// Velocity is measured in model axes and normalised by 32 forward and 40 sideways,
			// then clamped; flying forward at 16 gives forward 0.5.
			float forward = Mathf.Clamp(Vector3.Dot(flightVelocity, model.forward) / 32f, -0.24f, 0.74f);
			float sideways = Mathf.Clamp(Vector3.Dot(flightVelocity, model.right) / 40f, -0.3f, 0.3f);
			// In model space (sideways, 1, forward) tips the upright axis toward the direction of
			// travel, so the spine leans into the flight path.
			Vector3 bodyForward = model.TransformDirection(new Vector3(sideways, 1f, forward));
			Vector3 chestPivot = (leftArm.upper.position + rightArm.upper.position) * 0.5f;
			// Rotates the lower spine so the line from it to the midpoint between the shoulders
			// points along that leaned axis; the legs and arms are then reached from the new
			// shoulder and hip positions.
			lowerSpine.rotation = Quaternion.FromToRotation(chestPivot - lowerSpine.position, bodyForward) * lowerSpine.rotation;
			ReachFoot(leftLeg, -1f, new Vector3(-0.12f, -0.8f + forward * 0.09f, 0.14f - forward * 0.55f), 0.91f);
			ReachFoot(rightLeg, 1f, new Vector3(0.15f, -0.86f, -0.1f - forward * 0.43f), 0.91f);
			ReachArm(leftArm, -1f, new Vector3(-0.22f, -0.45f, -0.07f - forward * 0.21f), 0.92f);
			ReachArm(rightArm, 1f, new Vector3(0.23f, -0.45f, -0.07f - forward * 0.21f), 0.92f);
		}

		void GuardArms(float weight)
		{
			ReachArm(leftArm, -1f, new Vector3(-0.11f, 0.08f, 0.32f), weight);
			ReachArm(rightArm, 1f, new Vector3(0.11f, 0.045f, 0.32f), weight);
		}

		void CastFireball(Limb caster, Limb brace, float side, float phase, float recovery, bool flying)
		{
			// Three windows run in sequence: charge 0 to 0.24, release 0.25 to
			// BlazeFireball.Release, settle from Release to 0.68, so they only play in order when
			// Release lies between 0.25 and 0.68.
			float charge = Ease(0f, 0.24f, phase);
			float release = Ease(0.25f, BlazeFireball.Release, phase);
			float settle = Ease(BlazeFireball.Release, 0.68f, phase);
			float weight = charge * recovery;
			// Compression rises from 0.36 to 0.65 of the weight as the throw releases, and the
			// side sign shifts the hips toward the casting hand.
			if (!flying && body.characterMotor && body.characterMotor.isGrounded) PlantStance(weight * (0.36f + 0.29f * release), side * 0.05f);
			// Chest yaw swings from -35 to 31 degrees over the release and backs off 9 during
			// settle; multiplying by -side mirrors it for the left hand.
			float turn = Mathf.Lerp(-35f, 31f, release) - settle * 9f;
			chest.rotation = Quaternion.AngleAxis(-side * turn * weight, model.up)
				* Quaternion.AngleAxis(Mathf.Lerp(-10f, 20f, release) * weight, model.right) * chest.rotation;
			Vector3 chamber = new Vector3(side * 0.32f, 0.22f, -0.19f);
			// Aim pitch lifts the pointing hand by up to 0.16, so the throw tracks where the
			// player looks.
			Vector3 point = new Vector3(side * 0.1f, 0.1f + 0.16f * AimPitch(), 0.64f);
			ReachArm(caster, side, Vector3.Lerp(chamber, point, release) + new Vector3(side * 0.07f, 0.1f, -0.13f) * settle, weight);
			ReachArm(brace, -side, new Vector3(-side * (0.14f + 0.16f * release), 0.12f - 0.2f * release, 0.35f - 0.44f * release), weight);
		}

		void PoseGroundSlam(float phase, float recovery)
		{
			// Staging depends on BlazeGroundSlam's constants: rise to Lift, charge from Lift to
			// 0.45, drive from Dive to Contact, and impact crouch from 0.63 to Contact.
			float rise = Ease(0f, BlazeGroundSlam.Lift, phase);
			float charge = Ease(BlazeGroundSlam.Lift, 0.45f, phase);
			float drive = Ease(BlazeGroundSlam.Dive, BlazeGroundSlam.Contact, phase);
			float impact = Ease(0.63f, BlazeGroundSlam.Contact, phase) * recovery;
			// On the ground the larger of the early crouch and the impact crouch wins; impact is
			// scaled by 1.47, so a full impact drops the hips 0.38 instead of PlantStance's 0.26.
			// In the air the feet are tucked instead.
			if (body.characterMotor && body.characterMotor.isGrounded) PlantStance(Mathf.Max(rise * (1f - charge), impact * 1.47f), 0f);
			else {
				ReachFoot(leftLeg, -1f, new Vector3(-0.22f, -0.62f - 0.17f * drive, -0.26f + 0.1f * drive), rise * recovery);
				ReachFoot(rightLeg, 1f, new Vector3(0.22f, -0.58f - 0.2f * drive, 0.26f - 0.32f * drive), rise * recovery);
			}
			// Leans back by 22 degrees while the hands go overhead, then drives to 71 forward;
			// with charge 1 and drive 0.5 the bend is 24.5 degrees before recovery.
			float forwardBend = Mathf.Lerp(-22f * charge, 71f, drive) * recovery;
			// The bend is split 59/41 between lower spine and chest, and the head turns back by 23
			// percent to keep the gaze from dropping with it.
			lowerSpine.rotation = Quaternion.AngleAxis(forwardBend * 0.59f, model.right) * lowerSpine.rotation;
			chest.rotation = Quaternion.AngleAxis(forwardBend * 0.41f, model.right) * chest.rotation;
			head.rotation = Quaternion.AngleAxis(-forwardBend * 0.23f, model.right) * head.rotation;
			SlamArm(leftArm, -1f, charge, drive, rise * recovery);
			SlamArm(rightArm, 1f, charge, drive, rise * recovery);
		}

		void SlamArm(Limb arm, float side, float rise, float drive, float weight)
		{
			Vector3 raised = new Vector3(side * 0.26f, 0.09f, -0.18f);
			Vector3 overhead = new Vector3(side * 0.13f, 0.49f, 0.11f);
			Vector3 impact = new Vector3(-side * 0.055f, -0.62f, 0.39f);
			// Nested lerps: raised to overhead by rise, then toward impact by drive. The impact
			// point's x is -side times 0.055, so both hands cross slightly to meet in front.
			ReachArm(arm, side, Vector3.Lerp(Vector3.Lerp(raised, overhead, rise), impact, drive), weight);
		}

		void CastDragon(float phase, float recovery, bool flying)
		{
			// blast overlaps charge, and snap starts at 0.33 and ends at HeavenlyDragon.Release,
			// so the hands sweep up before snapping out.
			float charge = Ease(0f, 0.3f, phase), blast = Ease(0.11f, 0.37f, phase), snap = Ease(0.33f, HeavenlyDragon.Release, phase);
			float weight = charge * recovery;
			if (!flying && body.characterMotor && body.characterMotor.isGrounded) PlantStance(weight * (0.46f + 0.41f * snap), 0f);
			chest.rotation = Quaternion.AngleAxis(Mathf.Lerp(13f, -27f, snap) * weight, model.right) * chest.rotation;
			head.rotation = Quaternion.AngleAxis(-13f * snap * weight, model.right) * head.rotation;
			// One right-hand path is computed and mirrored on x for the left hand, keeping both
			// hands symmetric.
			Vector3 hold = Vector3.Lerp(Vector3.Lerp(new Vector3(0.22f, -0.44f, -0.11f), new Vector3(0.11f, 0.46f, 0.33f), blast), new Vector3(0.47f, 0.29f, 0.16f), snap);
			ReachArm(leftArm, -1f, new Vector3(-hold.x, hold.y, hold.z), weight);
			ReachArm(rightArm, 1f, hold, weight);
		}

		void CallTwinDragons(float phase, float recovery, bool flying)
		{
			float rise = Ease(0f, 0.22f, phase), press = Ease(0.22f, TwinDragonfall.Release, phase), burst = Ease(0.58f, 0.8f, phase);
			float weight = rise * recovery;
			if (!flying && body.characterMotor && body.characterMotor.isGrounded) PlantStance(weight * (0.56f + 0.53f * burst), 0.065f);
			// Chest pitch starts at 16, falls to -27 at full press, and reaches 26 degrees forward
			// after the burst.
			chest.rotation = Quaternion.AngleAxis((16f - 43f * press + 53f * burst) * weight, model.right) * chest.rotation;
			head.rotation = Quaternion.AngleAxis((-25f * press + 19f * burst) * weight, model.right) * head.rotation;
			Vector3 gather = Vector3.Lerp(new Vector3(0.24f, -0.12f, 0.17f), new Vector3(0.12f, 0.61f, 0.28f), press);
			gather = Vector3.Lerp(gather, new Vector3(0.38f, -0.32f, 0.48f), burst);
			ReachArm(leftArm, -1f, new Vector3(-gather.x, gather.y, gather.z), weight);
			ReachArm(rightArm, 1f, gather, weight);
		}

		void PoseDash(float phase)
		{
			// The dash ignores the shared recover and fades over 0.78 to 1 itself, so the pose
			// holds until almost the end of the move.
			float weight = Ease(0f, 0.28f, phase) * (1f - Ease(0.78f, 1f, phase));
			float commit = Ease(0.52f, 0.7f, phase);
			if (body.characterMotor && body.characterMotor.isGrounded) PlantStance(weight * 0.77f, -0.028f);
			chest.rotation = Quaternion.AngleAxis((32f - 18f * commit) * weight, model.right) * chest.rotation;
			ReachArm(leftArm, -1f, new Vector3(-0.21f, -0.16f, 0.42f - 0.24f * commit), weight);
			// As commit rises the lead hand pulls back and the trailing hand swings forward,
			// exchanging the arms' positions.
			ReachArm(rightArm, 1f, new Vector3(0.24f, -0.32f, -0.28f + 0.35f * commit), weight);
		}

		void CastDome(float phase)
		{
			// weight fades in over 0 to 0.4 and out over 0.75 to 1; the stance also waits for
			// hold, so the crouch comes only once the hands start to come down.
			float rise = Ease(0f, 0.4f, phase), hold = Ease(0.4f, FireDome.Release, phase), weight = rise * (1f - Ease(0.75f, 1f, phase));
			// Unlike the other casts this one checks body itself, because Animate's rank-0 path
			// can reach it.
			if (body && body.characterMotor && body.characterMotor.isGrounded) PlantStance(weight * hold * 0.94f, -0.04f);
			chest.rotation = Quaternion.AngleAxis(Mathf.Lerp(-18f, 29f, hold) * weight, model.right) * chest.rotation;
			ReachArm(leftArm, -1f, Vector3.Lerp(new Vector3(-0.23f, 0.47f, 0.14f), new Vector3(-0.14f, -0.22f, 0.53f), hold), weight);
		}

		// A grounded cast lowers the hips while both feet stay planted.
		void PlantStance(float compression, float shift)
		{
			// Foot positions and rotations are recorded first so that after the hips move, the
			// legs can be re-solved back onto the same ground points.
			Vector3 lastLeft = leftLeg.end.position, lastRight = rightLeg.end.position;
			Quaternion leftRot = leftLeg.end.rotation, rightRot = rightLeg.end.rotation;
			// A compression of 1 lowers the hips 0.26 units, moves them 0.07 forward and sideways
			// by shift; the other stances call with fractions of this.
			hips.position += model.TransformVector(new Vector3(shift * compression, -0.26f * compression, 0.07f * compression));
			// The bend hint is 0.15 ahead of the current knee so the knees fold forward as the
			// hips drop.
			leftLeg.Reach(lastLeft, leftLeg.lower.position + model.forward * 0.15f, 1f);
			rightLeg.Reach(lastRight, rightLeg.lower.position + model.forward * 0.15f, 1f);
			leftLeg.end.rotation = leftRot; rightLeg.end.rotation = rightRot;
		}

		/// <summary>
		/// Cosine between aim and model up: 1 aiming straight up, 0 level, -1 straight down; 0 when
		/// no input bank exists.
		/// </summary>
		float AimPitch() => body.inputBank ? Vector3.Dot(body.inputBank.aimDirection.normalized, model.up) : 0f;

		void ReachArm(Limb arm, float side, Vector3 offset, float weight)
		{
			// The offset is measured from the shoulder in model space; the elbow hint sits behind
			// and below on the side given by the sign, so elbows bend outward and back.
			Vector3 goal = arm.upper.position + model.TransformVector(offset), elbow = arm.upper.position + model.TransformVector(new Vector3(side * 0.4f, -0.23f, -0.15f));
			arm.Reach(goal, elbow, weight);
		}

		void ReachFoot(Limb leg, float side, Vector3 offset, float weight)
		{
			// The knee hint is 0.62 in front of the hip so the knees bend forward.
			Vector3 goal = leg.upper.position + model.TransformVector(offset), knee = leg.upper.position + model.TransformVector(new Vector3(side * 0.2f, 0.08f, 0.62f));
			leg.Reach(goal, knee, weight);
		}

		/// <summary>
		/// Same curve as Ease.
		/// </summary>
		static float EasePose(float start, float end, float phase) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, phase));

		internal void SampleHammer(float progress, int step, Vector3 aim)
		{
			// Step 1 mirrors the swing to the left and step 2 narrows it and drives lower; any
			// other value gives the full right-side swing.
			hammerAttack = true; hammerStep = step; hammerPhase = progress; hammerAim = aim;
		}

		internal void FinishHammer() => hammerAttack = false;

		/// <summary>
		/// Midpoint between the two hands pushed 0.2 forward.
		/// </summary>
		internal Vector3 RadiantMuzzle => (leftArm.end.position + rightArm.end.position) * 0.5f + model.forward * 0.2f;

		bool PresentHammer(bool show)
		{
			// Returning false when there is no mount keeps Animate from calling AnimateHammer.
			if (hammer == null || !hammer.root) return false;
			// Only changed on a mismatch, so the object is not toggled every frame.
			if (hammer.root.gameObject.activeSelf != show) hammer.root.gameObject.SetActive(show);
			return show;
		}

		// The haft keeps a slight idle sway rather than being a frozen prop.
		void AnimateHammer(float dt)
		{
			// Grip height follows the shoulder's height in model space, so the rest grip stays
			// 0.47 below the shoulder; the idle sway is scaled by idleWeight and vanishes while
			// moving.
			float heldHeight = model.InverseTransformPoint(rightArm.upper.position).y, idle = Mathf.Sin(Time.time * 1.9f) * 0.025f * idleWeight;
			Vector3 liveGrip = new Vector3(0.31f, heldHeight - 0.47f + idle, 0.35f), liveWield = new Vector3(-0.41f, 0.91f, 0.26f);
			// Blending in at 17 per second and out at 9 means a full fade-in takes about 0.06
			// seconds and a fade-out about 0.11.
			hammerBlend = Mathf.MoveTowards(hammerBlend, hammerAttack ? 1f : 0f, dt * (hammerAttack ? 17f : 9f));
			if (hammerBlend > 0.001f) {
				float p = hammerPhase, side = hammerStep == 1 ? -1f : 1f, windup = Ease(0f, 0.31f, p), finish = Ease(0.29f, LightHammerCombo.Contact, p), recovery = Ease(0.7f, 1f, p);
				// yaw is the signed heading gap between model forward and aim, clamped to 65
				// degrees; only 44 percent turns the grip path, so an aim 90 degrees right turns
				// it 28.6 degrees.
				float reach = hammerStep == 2 ? 0.34f : 1f, yaw = Mathf.Clamp(Mathf.DeltaAngle(Mathf.Atan2(model.forward.x, model.forward.z) * Mathf.Rad2Deg, Mathf.Atan2(hammerAim.x, hammerAim.z) * Mathf.Rad2Deg), -65f, 65f);
				Quaternion leadTurn = Quaternion.Euler(0f, yaw * 0.44f, 0f);
				Vector3 coil = new Vector3(0.41f * side * reach, heldHeight + 0.32f, 0.04f), drive = new Vector3(0.28f * side * reach, heldHeight - (hammerStep == 2 ? 0.87f : 0.7f), 0.85f);
				Vector3 wield = Vector3.Slerp(liveWield, new Vector3(side * 0.27f * reach, 0.91f, -0.48f), windup);
				wield = Vector3.Slerp(wield, new Vector3(side * 0.12f * reach, -0.93f, 0.5f), finish);
				// strike is non-zero only between finish and recovery, so the crouch and chest
				// pitch land on contact and release during recovery.
				float strike = finish * (1f - recovery) * hammerBlend;
				hips.position -= model.up * (0.09f + 0.065f * finish) * strike;
				chest.rotation = Quaternion.AngleAxis(21f * strike, model.right)
					* Quaternion.AngleAxis(side * 19f * windup * (1f - finish) * hammerBlend, model.up) * chest.rotation;
				// The grip path is coiled to driven by finish and gated by windup and recovery, so
				// the hand returns to the live rest grip at the end.
				liveGrip = Vector3.Lerp(liveGrip, leadTurn * Vector3.Lerp(coil, drive, finish), hammerBlend * windup * (1f - recovery));
				liveWield = Vector3.Slerp(liveWield, leadTurn * wield, hammerBlend * (1f - recovery));
			}
			Vector3 localDirection = model.TransformDirection(liveWield).normalized;
			// LookRotation fails when the forward vector is close to the up hint; above 0.94
			// (about 20 degrees from vertical) the hint becomes -forward instead.
			Vector3 upward = Mathf.Abs(Vector3.Dot(localDirection, model.up)) > 0.94f ? -model.forward : model.up;
			Quaternion outgoing = Quaternion.LookRotation(localDirection, upward);
			// The wrist is turned so that the hand's carry socket matches the hammer's
			// orientation.
			Quaternion wristTurn = outgoing * Quaternion.AngleAxis(90f, Vector3.right) * Quaternion.Inverse(spear.carry.localRotation);
			// The right hand is seated first, then the hammer is attached at the carry socket, and
			// only then is the left hand seated on the hammer's support point, which moved with
			// it.
			SeatHand(rightArm, model.TransformPoint(liveGrip), spear.carry.localPosition, wristTurn, 1f, 1f);
			hammer.Attach(spear.carry.position, outgoing);
			Quaternion supportWrist = outgoing * Quaternion.AngleAxis(90f, Vector3.right) * supportWristFromSpear;
			SeatHand(leftArm, hammer.support.position, supportPalmLocal, supportWrist, -1f, 0.93f);
		}

		internal void SampleLongsword(float phase, Vector3 aim, bool ranged, float charge)
		{
			// ranged selects the cast branch in AnimateLongsword; charge feeds the voltage and
			// charge-arc effects.
			swordPhase = phase; swordAim = aim; swordAttack = true; swordCast = ranged; swordCharge = charge;
		}

		internal void FinishLongsword()
		{
			// Zeroing the charge lets the charge arc fade through the MoveTowards blend rather
			// than vanish.
			swordAttack = false; swordCharge = 0f;
		}

		/// <summary>
		/// Falls back to the right hand when there is no blade tip.
		/// </summary>
		internal Vector3 LongswordTip => longsword?.tip ? longsword.tip.position : rightArm.end.position;

		bool PresentLongsword(bool drawing)
		{
			if (longsword == null || !longsword.root) return false;
			if (drawing != longsword.root.gameObject.activeSelf) {
				// On every show or hide the trail is cleared and the charge blend reset, so no
				// streak joins the old and new blade positions.
				longsword.trail.Clear();
				swordChargeBlend = 0f;
				longsword.root.gameObject.SetActive(drawing);
			}
			return drawing;
		}

		void AnimateLongsword(float dt)
		{
			float heldHeight = model.InverseTransformPoint(rightArm.upper.position).y, idle = Mathf.Sin(Time.time * 1.75f) * 0.022f * idleWeight;
			Vector3 liveGrip = new Vector3(0.49f, heldHeight - 0.39f + idle, 0.35f), liveHold = new Vector3(0.26f, 0.9f, 0.39f);
			// Blends in at 22 per second and out at 10.
			swordBlend = Mathf.MoveTowards(swordBlend, swordAttack ? 1f : 0f, dt * (swordAttack ? 22f : 10f));
			float p = swordPhase, lean = 0f;
			Vector3 outGrip = liveGrip, outHold = liveHold;
			if (swordBlend > 0.001f) {
				Vector3 localAim = model.InverseTransformDirection(swordAim);
				// yaw is the aim heading in model space clamped to 48 degrees; pitch is the aim
				// direction's y component, not an angle, clamped to -0.62 to 0.66.
				float yaw = Mathf.Clamp(Mathf.Atan2(localAim.x, localAim.z) * Mathf.Rad2Deg, -48f, 48f), pitch = Mathf.Clamp(localAim.y, -0.62f, 0.66f);
				if (!swordCast && p < 0.56f) {
					// Melee phase holds two swings: a forehand from 0.05 to 0.3 and a backhand
					// from 0.3 to 0.56, each with its own u from 0 to 1.
					float u = p < 0.3f ? Ease(0.05f, 0.3f, p) : Ease(0.3f, 0.56f, p), side = p < 0.3f ? 1f : -1f;
					// arc peaks mid-swing and pushes the grip up to 0.19 farther forward; at p
					// 0.175, u is 0.5, arcYaw is yaw plus 3.5 and the grip is at z 0.62.
					float arc = Mathf.Sin(u * Mathf.PI);
					float arcYaw = yaw + (side > 0f ? Mathf.Lerp(90f, -83f, u) : Mathf.Lerp(-83f, 76f, u));
					float arcPitch = pitch + (side > 0f ? Mathf.Lerp(0.64f, 0.08f, u) : Mathf.Lerp(0.08f, 0.53f, u));
					outHold = Quaternion.Euler(0f, arcYaw, 0f) * new Vector3(0f, arcPitch, 1f);
					outGrip = new Vector3(side > 0f ? Mathf.Lerp(0.43f, -0.24f, u) : Mathf.Lerp(-0.24f, 0.33f, u), heldHeight + (side > 0f ? Mathf.Lerp(0.12f, -0.29f, u) : Mathf.Lerp(-0.29f, 0.13f, u)), 0.43f + 0.19f * arc);
					lean = side > 0f ? Mathf.Lerp(34f, -29f, u) : Mathf.Lerp(-29f, 21f, u);
				} else if (swordCast) {
					// The ranged cast raises the blade toward the aim between 0.33 and 0.55, then
					// pulls the grip back by up to 42 percent as the cast runs.
					float raise = Ease(0.33f, 0.55f, p), cast = Ease(0.56f, 0.93f, p), ready = raise * (1f - cast * 0.42f);
					outGrip = new Vector3(Mathf.Lerp(0.33f, 0.16f, ready), heldHeight + Mathf.Lerp(0.03f, -0.13f + pitch * 0.21f, ready), Mathf.Lerp(0.43f, 0.8f, ready));
					Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
					Vector3 charged = facing * new Vector3(0f, pitch, 1f);
					outHold = Vector3.Slerp(new Vector3(0.38f, 0.83f, 0.42f), charged, raise);
					lean = 21f * (1f - raise);
				} else {
					// After both melee swings comes a thrust: the blade swings from a reversed
					// guard 76 degrees off the aim back into line, then the grip draws in.
					float raise = Ease(0.57f, 0.75f, p), thrust = Ease(0.77f, 0.93f, p), ready = raise * (1f - thrust * 0.42f);
					outGrip = new Vector3(Mathf.Lerp(0.33f, 0.16f, ready), heldHeight + Mathf.Lerp(0.13f, -0.13f + pitch * 0.21f, ready), Mathf.Lerp(0.43f, 0.8f, ready));
					Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
					Vector3 charged = facing * new Vector3(0f, pitch, 1f);
					Vector3 reversed = facing * Quaternion.Euler(0f, 76f, 0f) * new Vector3(0f, pitch + 0.53f, 1f);
					outHold = Vector3.Slerp(reversed, charged, raise);
					lean = 21f * (1f - raise);
				}
				// The grip follows 30 percent of the aim yaw, so the hand moves less than the
				// blade direction does.
				outGrip = Quaternion.Euler(0f, yaw * 0.3f, 0f) * outGrip;
				// stance fades in over 0 to 0.13 and out over 0.82 to 1, times swordBlend; every
				// adjustment below is scaled by it.
				float stance = Ease(0f, 0.13f, p) * (1f - Ease(0.82f, 1f, p)) * swordBlend;
				chest.rotation = Quaternion.AngleAxis(lean * 0.53f * stance, model.up) * chest.rotation;
				chest.rotation = Quaternion.AngleAxis(6.8f * stance, model.right) * chest.rotation;
				hips.position += model.TransformVector(new Vector3(0.02f, -0.05f, 0.05f)) * stance;
				ReachArm(leftArm, -1f, new Vector3(-0.23f, -0.25f, 0.31f), 0.76f * stance);
				liveGrip = Vector3.Lerp(liveGrip, outGrip, stance);
				liveHold = Vector3.Slerp(liveHold, outHold, stance);
				// Lean must be scaled here too, because it later rolls the blade outside this
				// block.
				lean *= stance;
			}
			Vector3 direction = model.TransformDirection(liveHold).normalized;
			Vector3 upward = Mathf.Abs(Vector3.Dot(direction, model.up)) > 0.93f ? -model.forward : model.up;
			// lean rolls the blade about its own length after LookRotation sets its heading.
			Quaternion blade = Quaternion.AngleAxis(lean, direction) * Quaternion.LookRotation(direction, upward);
			Quaternion wrist = blade * Quaternion.AngleAxis(90f, Vector3.right) * Quaternion.Inverse(spear.carry.localRotation);
			SeatHand(rightArm, model.TransformPoint(liveGrip), spear.carry.localPosition, wrist, 1f, 1f);
			longsword.Attach(spear.carry.position, blade);
			// The trail only emits during the two melee swings, between phases 0.12 and 0.56.
			longsword.trail.emitting = swordAttack && !swordCast && p > 0.12f && p < 0.56f;

			// The charge runs from the guard to the tip.
			if (swordVoltage == null) {
				// Created once on first use, under the longsword root.
				swordVoltage = new LightningChannel(longsword.root, 14, true, false, false);
			}
			swordChargeBlend = Mathf.MoveTowards(swordChargeBlend, swordCharge, dt * 7f);
			// bolt steps 24 times a second and is passed to both channels, so their input changes
			// in whole steps rather than every frame.
			int bolt = Mathf.FloorToInt(Time.time * 24f);
			// During an attack voltage pulses between 0.6 and 0.99 with phase; at rest it is 0.12,
			// and any charge blend raises that floor.
			float voltage = swordAttack ? 0.6f + 0.39f * Mathf.Abs(Mathf.Sin(p * 17f)) : 0.12f;
			voltage = Mathf.Max(voltage, swordChargeBlend);
			Vector3 guard = longsword.guard.position, tip = longsword.tip.position;
			swordVoltage.Draw(guard, tip, 0.09f + 0.13f * voltage + 0.22f * swordChargeBlend, 0.011f + 0.014f * voltage + 0.021f * swordChargeBlend, voltage, bolt, 1f);
			if (swordChargeBlend > 0.01f) {
				if (swordChargeArc == null) swordChargeArc = new LightningChannel(longsword.root, 19, true, true, false);
				float wake = Time.time * 12f;
				// The offset circles the blade at 12 radians per second with a radius from 0.12 to
				// 0.76 as charge builds.
				Vector3 orbit = (longsword.root.up * Mathf.Cos(wake) + longsword.root.right * Mathf.Sin(wake)) * Mathf.Lerp(0.12f, 0.76f, swordChargeBlend);
				Vector3 path = tip - guard;
				// Control points sit 29 percent from the guard and 28 percent from the tip, offset
				// in opposite directions, so the curve winds around the blade.
				swordChargeArc.DrawCurve(guard, guard + path * 0.29f + orbit, tip - path * 0.28f - orbit, tip,
					0.12f + 0.33f * swordChargeBlend, 0.015f + 0.052f * swordChargeBlend,
					swordChargeBlend * (0.74f + 0.26f * DALVEVIKLightning.Jitter(bolt)), bolt * 11, 1f);
			} else swordChargeArc?.Draw(guard, tip, 0f, 0f, 0f, bolt, 0f);
		}

		/// <summary>
		/// SmoothStep of a clamped InverseLerp: 0 before start, 1 after end, and 0.5 halfway, e.g.
		/// Ease(0.25, 0.5, 0.375) = 0.5.
		/// </summary>
		static float Ease(float start, float end, float value) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value));

		internal static string HitBoxGroup => SpearGroup;
		const string SpearGroup = "SpearGroup";

		[SerializeField] Transform model, hips, lowerSpine, chest, head;
		/// <summary>
		/// The head's own direction for model up at rest; BalanceRunningTorso uses it to find the
		/// head's current up.
		/// </summary>
		[SerializeField] Vector3 headUpLocal;
		/// <summary>
		/// Hip height in model space at rest; ApplyRun pulls the hips back toward it while running.
		/// </summary>
		[SerializeField] float standingHipHeight;
		[SerializeField] DALVEVIKSpearRig spear;
		/// <summary>
		/// Seventy percent of the way from the left wrist to the middle finger base, in hand space;
		/// this is the palm point placed on the support grip.
		/// </summary>
		[SerializeField] Vector3 supportPalmLocal;
		/// <summary>
		/// The rest relation between the spear carry socket and the left hand, reused to orient the
		/// support hand on any grip.
		/// </summary>
		[SerializeField] Quaternion supportWristFromSpear;
		[SerializeField] Limb leftLeg, rightLeg, leftArm, rightArm;

		internal void Configure(Transform root, Dictionary<string, Transform> bones, DALVEVIKSpearRig spearRig, DALVEVIKLongswordMount sword, DALVEVIKHammerMount hammerMount)
		{
			model = root;
			// The indexer throws if a bone name is missing, so every name used here and in Limb
			// must be in the dictionary.
			hips = bones["Hips"]; lowerSpine = bones["Spine"]; chest = bones["Spine2"]; head = bones["Head"];
			// Rest values are measured from whatever pose the bones hold when this runs.
			headUpLocal = head.InverseTransformDirection(model.up); standingHipHeight = model.InverseTransformPoint(hips.position).y;
			spear = spearRig; longsword = sword; hammer = hammerMount;
			leftLeg = new Limb(model, bones, "Left", true); rightLeg = new Limb(model, bones, "Right", true);
			leftArm = new Limb(model, bones, "Left", false); rightArm = new Limb(model, bones, "Right", false);
			supportPalmLocal = leftArm.end.InverseTransformPoint(bones["LeftHandMiddle1"].position) * 0.7f;
			supportWristFromSpear = Quaternion.Inverse(spear.carry.rotation) * leftArm.end.rotation;
			// A new appearance component is added on each call.
			blazeAppearance = gameObject.AddComponent<DALVEVIKBlazeAppearance>();
			blazeAppearance.Configure(model, bones);
		}

		[Serializable]
		sealed class Limb
		{
			/// <summary>
			/// A two-bone chain (shoulder or hip, elbow or knee, hand or foot) solved analytically
			/// by Reach.
			/// </summary>
			[SerializeField] internal Transform upper, lower, end;
			[SerializeField] internal Vector3 restEnd;
			[SerializeField] internal float restLength;
			[SerializeField] Quaternion restRotation;
			[SerializeField] Vector3 toeAxis;

			internal Limb(Transform root, Dictionary<string, Transform> bones, string side, bool leg)
			{
				upper = bones[side + (leg ? "UpLeg" : "Arm")];
				lower = bones[side + (leg ? "Leg" : "ForeArm")];
				end = bones[side + (leg ? "Foot" : "Hand")];
				restEnd = root.InverseTransformPoint(end.position);
				// Rest length is the sum of both segment lengths in root space; FitSpearToArms and
				// RequiredDrop use it as a reach limit.
				restLength = Vector3.Distance(root.InverseTransformPoint(upper.position), root.InverseTransformPoint(lower.position))
					+ Vector3.Distance(root.InverseTransformPoint(lower.position), restEnd);
				// The end bone's rest rotation relative to the root, which SetFootPose rebuilds
				// the foot from.
				restRotation = Quaternion.Inverse(root.rotation) * end.rotation;
				// Only legs get a toe axis; YawFoot uses it to find where the toes point.
				if (leg) toeAxis = end.InverseTransformDirection(bones[side + "ToeBase"].position - end.position).normalized;
			}

			internal void Reach(Vector3 goal, Vector3 bend, float weight)
			{
				// The target is lerped from the current end, so weight 0 leaves the chain where it
				// is and 1 puts the end on the goal.
				Vector3 root = upper.position, target = Vector3.Lerp(end.position, goal, weight);
				float upperLength = Vector3.Distance(root, lower.position), lowerLength = Vector3.Distance(lower.position, end.position);
				// Zero-length segments or a target on the root would divide by zero below, so the
				// chain is left untouched.
				if (upperLength < 0.001f || lowerLength < 0.001f || (target - root).sqrMagnitude < 0.000001f) return;
				Vector3 axis = (target - root).normalized;
				// Clamping between the segments' difference and 99.6 percent of their sum keeps a
				// valid triangle and stops the limb locking straight.
				float reach = Mathf.Clamp(Vector3.Distance(target, root), Mathf.Abs(upperLength - lowerLength) + 0.001f, (upperLength + lowerLength) * 0.996f);
				Vector3 side = Vector3.ProjectOnPlane(bend - root, axis).normalized;
				// If the hint lies on the reach axis, the current elbow or knee sets the bend
				// plane instead.
				if (side.sqrMagnitude < 0.001f) side = Vector3.ProjectOnPlane(lower.position - root, axis).normalized;
				// Law of cosines: distance of the joint along the axis. With both segments 0.4 and
				// reach 0.6, along is 0.3 and height is 0.265.
				float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
				float height = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
				Vector3 knee = root + axis * along + side * height;
				// The upper bone is aimed first because turning it moves the lower bone and the
				// end; the lower bone is then aimed at the clamped target.
				Aim(upper, lower, knee);
				Aim(lower, end, root + axis * reach);
			}

			internal void SetFootPose(Transform root, float side, float pitch, float blend)
			{
				// Rebuilds the foot from its rest rotation relative to the root, turns the toes
				// forward, then pitches about the root's right axis.
				Quaternion pose = root.rotation * restRotation;
				pose = YawFoot(root, side, pose);
				pose = Quaternion.AngleAxis(pitch, root.right) * pose;
				end.rotation = Quaternion.Slerp(end.rotation, pose, blend);
			}

			internal void StraightenFoot(Transform root, float side, float blend) => end.rotation = Quaternion.Slerp(end.rotation, YawFoot(root, side, end.rotation), blend);

			Quaternion YawFoot(Transform root, float side, Quaternion pose)
			{
				// The heading goal is model forward turned 3 degrees about up, with opposite signs
				// for the two feet.
				Vector3 toward = Vector3.ProjectOnPlane(pose * toeAxis, root.up), ahead = Quaternion.AngleAxis(-side * 3f, root.up) * root.forward;
				// With the toes almost vertical there is no heading to correct, so the pose is
				// returned unchanged.
				if (toward.sqrMagnitude <= 0.0001f) return pose;
				return Quaternion.AngleAxis(Vector3.SignedAngle(toward, ahead, root.up), root.up) * pose;
			}

			/// <summary>
			/// Rotates the joint by the smallest turn that points its child at the target.
			/// </summary>
			static void Aim(Transform joint, Transform next, Vector3 target) => joint.rotation = Quaternion.FromToRotation(next.position - joint.position, target - joint.position) * joint.rotation;
		}

		readonly struct FootPose
		{
			/// <summary>
			/// Foot position in model space and foot pitch in degrees.
			/// </summary>
			internal readonly Vector3 position; internal readonly float pitch;
			internal FootPose(Vector3 position, float pitch) { this.position = position; this.pitch = pitch; }
		}

		CharacterModel characterModel;
		CharacterBody body;
		EntityStateMachine bodyState, offhandState;
		/// <summary>
		/// gait is the 0 to 1 run blend, phase the stride cycle from 0 to 1, runSpeed the smoothed
		/// forward speed, idleWeight the idle blend.
		/// </summary>
		float gait, phase, runSpeed, idleWeight;
		float attackBlend, attackPhase, domePose;
		float throwPhase; bool throwing;
		int attackStep;
		Vector3 attackDirection;
		/// <summary>
		/// The last spear mount pose in model space, captured in Sample when one attack chains into
		/// the next.
		/// </summary>
		Vector3 chainPosition;
		Quaternion chainRotation;
		float chainBlend;
		Vector3 slamPoint, slamNormal;
		bool attacking, reportedGait;
		/// <summary>
		/// Bitmasks with one bit per attack step, so each debug line is written once per step.
		/// </summary>
		int observedSwings, observedWindups;

		void OnEnable()
		{
			// Everything resets so a re-enabled model starts from rest instead of resuming an old
			// blend.
			gait = 0f; phase = 0.15f; runSpeed = 0f; idleWeight = 0f; attacking = false; attackBlend = 0f; chainBlend = 0f; chainRotation = Quaternion.identity; domePose = 0f; throwing = false;
			if (spear != null && spear.mount) spear.mount.gameObject.SetActive(true);
		}

		void Start()
		{
			characterModel = GetComponent<CharacterModel>();
			ResolveBody();
		}

		void ResolveBody()
		{
			// The body on the character model wins; otherwise the nearest body up the hierarchy is
			// used.
			body = characterModel && characterModel.body ? characterModel.body : GetComponentInParent<CharacterBody>();
			if (body) {
				bodyState = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
				offhandState = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon2");
			}
		}

		internal void Sample(float progress, int step, Vector3 aim)
		{
			// A new attack starting at progress 0 while the old pose is still above 0.12 blend
			// records the spear mount in model space, so ApplySpearPose can ease from it instead
			// of snapping.
			if (!attacking && progress == 0f && attackBlend > 0.12f) {
				chainPosition = model.InverseTransformPoint(spear.mount.position);
				chainRotation = Quaternion.Inverse(model.rotation) * spear.mount.rotation;
				chainBlend = attackBlend;
			}
			attacking = true; attackPhase = progress; attackStep = step;
			attackDirection = model.InverseTransformDirection(aim);
			bool slam = DALVEVIKSpearRig.IsSlam(step);
			// Fades in from 0 to 0.22 (0.34 for slams) and out from 0.76 to 1; at progress 0.11 a
			// normal swing's blend is 0.5.
			attackBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, slam ? 0.34f : 0.22f, progress)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.76f, 1f, progress)));
			// Before slam contact there is no hit box or impact point to solve, so the pose work
			// is skipped.
			if (slam && progress < DALVEVIKSpearRig.SlamContact) return;
			// The swing is solved and seated here as well as in ApplySpearPose, so the hit box and
			// slam point follow the seated spear pose.
			Pose swung = spear.Swing(model, progress, step, attackDirection, out float _);
			swung = SeatSpear(swung);
			if (slam) SnapSlamToSurface(swung, out slamPoint, out slamNormal);
			else spear.PositionHitBox(swung, model);
		}

		internal void GetSlamImpact(out Vector3 point, out Vector3 normal)
		{
			point = slamPoint; normal = slamNormal;
		}

		/// <summary>
		/// Phases of 1 or more reset to 0 and end the dome pose.
		/// </summary>
		internal void SampleDome(float phase) => domePose = phase < 1f ? phase : 0f;

		internal void SampleThrow(float progress)
		{
			throwing = true; throwPhase = progress;
		}
		internal void FinishThrow() => throwing = false;
		internal Vector3 ThrowOrigin => spear.LeadGrip;
		/// <summary>
		/// attackBlend is left as it is; Animate decays it, so the spear eases out after the attack
		/// ends.
		/// </summary>
		internal void FinishSpear()
		{
			attacking = false;
			chainBlend = 0f;
		}

		internal void Animate(float dt)
		{
			// Without a spear mount nothing is posed, including the powered moves.
			if (spear == null || !spear.mount) return;
			// The body may not exist at Start, so it is looked up again once the model has one.
			if (!body && characterModel && characterModel.body) ResolveBody();
			int rank = DALVEVIKTransformation.Rank(body); bool usesLongsword = DALVEVIKWeaponComponent.UsesLongsword(body), usesHammer = DALVEVIKWeaponComponent.UsesLightHammer(body);
			// The carried spear shows only at rank 0 with neither other weapon, and is hidden from
			// ThrowSpear.ReleasePhase until 0.84 of a throw.
			bool showSpear = rank == 0 && !usesLongsword && !usesHammer && (!throwing || throwPhase < ThrowSpear.ReleasePhase || throwPhase >= 0.84f);
			if (showSpear != spear.mount.gameObject.activeSelf) spear.mount.gameObject.SetActive(showSpear);
			bool invisible = characterModel && characterModel.invisibilityCount > 0;
			bool longswordReady = PresentLongsword(rank == 0 && usesLongsword && !invisible);
			bool hammerReady = PresentHammer(rank == 0 && usesHammer && !invisible);
			// The awakening scene takes over the whole pose and returns before any other branch.
			if (bodyState && bodyState.state is IgnitionAwakening awakening) {
				AnimateAwakening(awakening.SceneAge);
				blazeAppearance.Present(invisible || awakening.SceneAge < IgnitionAwakening.StepStart ? 0 : rank, false, Vector3.zero, usesLongsword, 0f, usesHammer);
				return;
			}
			if (rank > 0) {
				// A ground slam counts as grounded even while flight is active, so the slam's
				// airborne foot tuck applies.
				bool flying = DALVEVIKTransformation.IsFlying(body) && (!bodyState || !(bodyState.state is BlazeGroundSlam));
				if (!flying) AnimateLocomotion(dt, true);
				AnimateCalmIdle(dt, !flying && blazeState == null, false);
				AnimateBrawler(flying);
				// Glow follows a sine over the move, peaking at 0.92 at phase 0.5 and zero at both
				// ends.
				float castGlow = blazeState != null ? Mathf.Sin(Mathf.Clamp01(blazePhase) * Mathf.PI) * 0.92f : 0f;
				blazeAppearance.Present(invisible ? 0 : rank, flying, body.characterMotor ? body.characterMotor.velocity : Vector3.zero, usesLongsword, castGlow, usesHammer);
				return;
			}
			blazeAppearance.Present(0, false, Vector3.zero, usesLongsword, 0f, usesHammer);
			spear.FollowHand(spear.carry.rotation);
			// AnimateLocomotion reads body's motor directly, so with no body the feet are only
			// straightened.
			if (!body) {
				leftLeg.StraightenFoot(model, -1f, 0.85f); rightLeg.StraightenFoot(model, 1f, 0.85f);
			} else AnimateLocomotion(dt, usesLongsword || usesHammer);
			if (usesHammer) {
				AnimateCalmIdle(dt, !hammerAttack && domePose < 0.01f, true);
				if (domePose > 0.001f) CastDome(domePose);
				if (hammerReady) AnimateHammer(dt);
			} else if (usesLongsword) {
				AnimateCalmIdle(dt, !swordAttack && domePose < 0.01f, true);
				if (domePose > 0.001f) CastDome(domePose);
				if (longswordReady) AnimateLongsword(dt);
			} else {
				// With no attack running, attackBlend falls at 12 per second, clearing a full
				// blend in about 0.08 seconds.
				if (!attacking) attackBlend = Mathf.MoveTowards(attackBlend, 0f, dt * 12f);
				// Idle plays only when no throw, swing, chain or dome is active.
				AnimateCalmIdle(dt, !throwing && attackBlend < 0.01f && chainBlend < 0.01f && domePose < 0.01f, true);
				// Priority is throw, then the spear swing or chain, then the dome with the carry
				// pose.
				if (throwing) ApplyThrowPose();
				else if (attackBlend > 0.001f || chainBlend > 0.001f) ApplySpearPose();
				else {
					if (domePose > 0.001f) CastDome(domePose);
					ClearCarryPose();
				}
			}
		}

		void AnimateLocomotion(float dt, bool unarmed = false)
		{
			CharacterMotor motor = body.characterMotor;
			Vector3 flat = motor ? Vector3.ProjectOnPlane(motor.velocity, model.up) : Vector3.zero;
			Vector3 local = model.InverseTransformDirection(flat);
			// Grounded also requires the body's main state, so skills and other states never
			// trigger the run cycle.
			bool grounded = motor && motor.isGrounded && bodyState && bodyState.state is GenericCharacterMain;
			// Running needs forward speed above 0.9 that outweighs sideways speed by at least 0.8
			// to 1; strafing and backing up keep gait at 0.
			bool run = grounded && local.z > 0.9f && local.z > Mathf.Abs(local.x) * 0.8f;
			// Smoothing the intent avoids a stance change in one frame.
			float targetGait = run ? Mathf.InverseLerp(1.25f, Mathf.Max(3.6f, body.moveSpeed * 0.66f), local.z) : 0f;
			// Exponential smoothing is frame-rate independent: at 60 fps, gait covers 17 percent
			// of the gap per frame while running and 28 percent when stopping.
			gait = Mathf.Lerp(gait, targetGait, 1f - Mathf.Exp(-dt * (run ? 11f : 20f)));
			runSpeed = Mathf.Lerp(runSpeed, run ? local.z : 0f, 1f - Mathf.Exp(-dt * 10f));
			if (grounded && !unarmed) {
				// The armed carry pose weakens as gait rises, because ApplyRun drives the arms
				// while running.
				float armWeight = 0.72f * (1f - gait);
				Vector3 frontGoal = rightArm.upper.position + model.TransformVector(new Vector3(0.24f, -0.43f, 0.13f));
				Vector3 frontBend = rightArm.upper.position + model.TransformVector(new Vector3(0.3f, -0.43f, -0.18f));
				rightArm.Reach(frontGoal, frontBend, armWeight * 0.66f);
				PointSpear(model.TransformDirection(new Vector3(0.035f, 0.94f, 0.34f)), armWeight);
			}
			if (gait > 0.005f) ApplyRun(dt, local.x, unarmed);
			if (grounded) {
				leftLeg.StraightenFoot(model, -1f, 1f);
				rightLeg.StraightenFoot(model, 1f, 1f);
			}
		}

		void ApplyRun(float dt, float lateralSpeed, bool unarmed)
		{
			// pace is 0 at run speed 2 or lower and 1 at 11 or higher; cadence goes from 1.25 to
			// 2.45 stride cycles per second.
			float pace = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 11f, runSpeed));
			float cadence = Mathf.Lerp(1.25f, 2.45f, pace);
			phase = Mathf.Repeat(phase + dt * cadence, 1f);
			float scale = Mathf.Max(0.01f, model.lossyScale.y);
			// Stride is scaled by model height and clamped to 0.15 to 0.52; at run speed 1.5 and
			// scale 1 it is 0.294, and from about 2.7 upward it is capped at 0.52.
			float targetStride = Mathf.Clamp(runSpeed * 0.49f / (2f * cadence * scale), 0.15f, 0.52f);
			float rhythm = phase * Mathf.PI * 2f;
			// The cosine runs at twice the cycle rate, so the hips bounce once for each footfall.
			float bounce = 0.014f - 0.018f * Mathf.Cos(2f * rhythm);

			Vector3 local = model.InverseTransformPoint(hips.position);
			// When the hips sit below standing height, 72 percent of the gap is added back so the
			// run does not sink.
			float grounding = Mathf.Max(0f, standingHipHeight - local.y) * 0.72f;
			// Sideways hip drift is pulled toward the centreline, fully once gait reaches about
			// 0.65.
			hips.position += model.TransformVector(new Vector3(-local.x * Mathf.Clamp01(gait * 1.55f), (bounce + grounding) * gait, 0f));

			BalanceRunningTorso(pace, rhythm);
			FootPose left = NextStep(leftLeg, phase, -1f, targetStride, pace, lateralSpeed);
			// The right foot runs half a cycle behind the left, so one is always in stance.
			FootPose right = NextStep(rightLeg, Mathf.Repeat(phase + 0.5f, 1f), 1f, targetStride, pace, lateralSpeed);
			// The hips may lower just enough to keep both feet within reach of their goals.
			float required = Mathf.Max(RequiredDrop(leftLeg, left.position), RequiredDrop(rightLeg, right.position));
			// The drop is capped at 0.27 and scaled by gait, so a far goal stretches the leg
			// instead of crouching too deep.
			hips.position -= model.TransformVector(Vector3.up * (Mathf.Min(required, 0.27f) * gait));
			PlaceFoot(leftLeg, left, -1f);
			PlaceFoot(rightLeg, right, 1f);

			float armSwing = -Mathf.Sin(rhythm);
			// The left arm swings only while the offhand machine is idle or absent, so offhand
			// skills keep their own arm pose.
			if (!offhandState || offhandState.state is Idle) {
				Vector3 leftGoal = leftArm.upper.position + model.TransformVector(new Vector3(-0.12f, -0.31f + 0.11f * armSwing, 0.09f + 0.36f * armSwing));
				Vector3 leftBend = leftArm.upper.position + model.TransformVector(new Vector3(-0.22f, -0.46f, -0.25f));
				leftArm.Reach(leftGoal, leftBend, gait);
			}
			// Unarmed, the right arm mirrors the left's swing; armed, it swings less and stays out
			// to the side holding the spear.
			Vector3 weaponhandOffset = unarmed ? new Vector3(0.12f, -0.31f - 0.11f * armSwing, 0.09f - 0.36f * armSwing) : new Vector3(0.29f, -0.33f - 0.06f * armSwing, 0.15f - 0.15f * armSwing);
			Vector3 rightGoal = rightArm.upper.position + model.TransformVector(weaponhandOffset);
			Vector3 rightBend = rightArm.upper.position + model.TransformVector(new Vector3(unarmed ? 0.22f : 0.35f, -0.45f, -0.22f));
			rightArm.Reach(rightGoal, rightBend, gait);
			if (!unarmed) PointSpear(model.TransformDirection(new Vector3(0.035f, 0.59f + 0.08f * armSwing, 0.82f)), gait);
		}

		// Running needs a supporting torso weave as well as leg and shoulder action.
		void BalanceRunningTorso(float pace, float rhythm)
		{
			Vector3 support = (leftArm.upper.position + rightArm.upper.position) * 0.5f - lowerSpine.position;
			// The target lean is 1.5 to 3.5 degrees forward of model up depending on pace.
			Vector3 lean = Quaternion.AngleAxis(Mathf.Lerp(1.5f, 3.5f, pace), model.right) * model.up;
			Quaternion leanRotation = Quaternion.FromToRotation(support, lean);
			// Full torso correction is reached at gait 0.61.
			float amount = Mathf.Clamp01(gait * 1.65f);
			lowerSpine.rotation = Quaternion.Slerp(Quaternion.identity, leanRotation, amount) * lowerSpine.rotation;
			chest.rotation = Quaternion.AngleAxis(5.5f * Mathf.Sin(rhythm) * gait, model.up) * chest.rotation;
			// The head is turned toward the same leaned up axis at 85 percent, so it stays level
			// over the torso.
			Quaternion faceSupport = Quaternion.FromToRotation(head.TransformDirection(headUpLocal), lean);
			head.rotation = Quaternion.Slerp(Quaternion.identity, faceSupport, 0.85f * amount) * head.rotation;
			// Writes one debug line with the lean before and after correction, the first time gait
			// reaches 0.35.
			if (!reportedGait && gait >= 0.35f) {
				reportedGait = true;
				Vector3 corrected = (leftArm.upper.position + rightArm.upper.position) * 0.5f - lowerSpine.position;
				float originalLean = Vector3.SignedAngle(model.up, Vector3.ProjectOnPlane(support, model.forward), model.forward);
				float finalLean = Vector3.SignedAngle(model.up, Vector3.ProjectOnPlane(corrected, model.forward), model.forward);
				Log.Debug($"DALVEVIK runner: lateral torso lean corrected from {originalLean:F1} to {finalLean:F1} degrees.");
			}
		}

		void ApplyThrowPose()
		{
			// Windup runs 0 to 0.26, release 0.26 to 0.49, and the pose fades from 0.51 to 0.95.
			float windup = Ease(0f, 0.26f, throwPhase), release = Ease(0.26f, 0.49f, throwPhase);
			float hold = 1f - Ease(0.51f, 0.95f, throwPhase), weight = windup * hold;
			chest.rotation = Quaternion.AngleAxis(Mathf.Lerp(21f, -16f, release) * weight, model.up) * chest.rotation;
			Vector3 cocked = new Vector3(0.28f, 0.16f, -0.22f), thrown = new Vector3(0.19f, 0.06f, 0.53f);
			Vector3 handGoal = rightArm.upper.position + model.TransformVector(Vector3.Lerp(cocked, thrown, release));
			Vector3 elbow = rightArm.upper.position + model.TransformVector(new Vector3(0.43f, -0.1f, -0.1f));
			rightArm.Reach(handGoal, elbow, weight);
			Vector3 drawnDirection = model.TransformDirection(Vector3.Lerp(new Vector3(0.14f, 0.71f, -0.7f), new Vector3(0.06f, 0.24f, 0.96f), release));
			PointSpear(drawnDirection, weight);
			// The torso is only cleared while the spear is visible, since it is hidden after
			// release.
			if (spear.mount.gameObject.activeSelf) ClearCarryPose();
		}

		static FootPose NextStep(Limb limb, float cycle, float side, float stride, float pace, float lateralSpeed)
		{
			float lift = 0f, pitch = 0f, z;
			// Stance fills the first 49 percent of the cycle: the planted foot slides linearly
			// from +stride to -stride under the body.
			if (cycle < 0.49f) {
				float drive = cycle / 0.49f;
				z = Mathf.Lerp(stride, -stride, drive);
				pitch = Mathf.Lerp(-8f, 20f, Mathf.SmoothStep(0f, 1f, drive));
			} else {
				float recover = (cycle - 0.49f) / 0.51f;
				// A velocity term fits the swing-back positions without endpoint
				// plateaus or inflections that made foot motion stop briefly.
				float retract = -2f * stride * 0.51f / 0.49f;
				z = Mathf.Lerp(-stride, stride, Mathf.SmoothStep(0f, 1f, recover)) + retract * recover * (recover - 1f) * (2f * recover - 1f);
				// Lift peaks mid-swing at 0.18 to 0.42 units depending on pace, and the power
				// sharpens the arch.
				lift = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * recover)), 1.25f) * Mathf.Lerp(0.18f, 0.42f, pace);
				pitch = Mathf.Lerp(20f, -8f, recover) + 24f * Mathf.Sin(Mathf.PI * recover);
			}
			// Sideways speed widens the step by up to 0.13 units, and the foot sits 0.045 ahead of
			// its rest point.
			Vector3 onGround = new Vector3(side * 0.125f + Mathf.Clamp(lateralSpeed * 0.035f, -0.13f, 0.13f), limb.restEnd.y + lift, limb.restEnd.z + 0.045f + z);
			return new FootPose(onGround, pitch);
		}

		float RequiredDrop(Limb limb, Vector3 goal)
		{
			Vector3 local = model.InverseTransformPoint(limb.upper.position) - goal;
			// The vertical room left after the horizontal gap uses 97.9 percent of rest length;
			// with rest length 0.9 and a horizontal gap of 0.4 it is 0.785, so a hip 0.85 above
			// the goal needs a drop of 0.065.
			float maxReach = limb.restLength * 0.979f, height = Mathf.Sqrt(Mathf.Max(0.04f, maxReach * maxReach - local.x * local.x - local.z * local.z));
			return Mathf.Max(0f, local.y - height);
		}

		void PlaceFoot(Limb limb, FootPose pose, float side)
		{
			// The knee hint points forward, shifted slightly to the foot's side.
			Vector3 knee = limb.upper.position + model.TransformVector(new Vector3(side * 0.035f, -0.32f, 0.65f));
			limb.Reach(model.TransformPoint(pose.position), knee, gait);
			limb.SetFootPose(model, side, pose.pitch, gait);
		}

		// Both hands are seated on the spear grips after each swing pose is solved.
		void ApplySpearPose()
		{
			Pose swung = spear.Swing(model, attackPhase, attackStep, attackDirection, out float yaw);
			bool slam = DALVEVIKSpearRig.IsSlam(attackStep);
			float power = DALVEVIKSpearRig.Stroke(attackPhase, attackStep);
			// The hips take 47 percent of the swing yaw and the chest a further 53 percent.
			Quaternion intendedSwing = Quaternion.AngleAxis(yaw * attackBlend * 0.47f, model.up);
			// The legs return to their previous foot positions after the hips turn.
			Vector3 lastLeft = leftLeg.end.position, lastRight = rightLeg.end.position;
			Quaternion leftRot = leftLeg.end.rotation, rightRot = rightLeg.end.rotation;
			hips.rotation = intendedSwing * hips.rotation;
			if (slam) {
				float pressure = power * (1f - Mathf.InverseLerp(0.74f, 0.94f, attackPhase));
				hips.position -= model.TransformVector(Vector3.up * (0.17f * pressure * attackBlend));
			}
			// The upper legs are turned back by the same amount so the legs do not twist with the
			// hips.
			leftLeg.upper.rotation = Quaternion.Inverse(intendedSwing) * leftLeg.upper.rotation;
			rightLeg.upper.rotation = Quaternion.Inverse(intendedSwing) * rightLeg.upper.rotation;
			// The legs are then re-solved to the recorded foot positions, using the current knees
			// as bend hints.
			leftLeg.Reach(lastLeft, leftLeg.lower.position, attackBlend);
			rightLeg.Reach(lastRight, rightLeg.lower.position, attackBlend);
			leftLeg.end.rotation = leftRot; rightLeg.end.rotation = rightRot;
			float lean = slam ? Mathf.Lerp(-12f, 29f, power) : 4f + 8f * Mathf.Sin(power * Mathf.PI);
			chest.rotation = Quaternion.AngleAxis(yaw * attackBlend * 0.53f, model.up) * Quaternion.AngleAxis(lean * attackBlend, model.right) * chest.rotation;
			// Hold the last chained grip while it blends into the new swing.
			float chainAmount = chainBlend * (1f - Ease(0f, 0.23f, attackPhase));
			Quaternion chainedRotation = Quaternion.Slerp(spear.mount.rotation, model.rotation * chainRotation, chainAmount);
			Vector3 chainedPosition = Vector3.Lerp(spear.mount.position, model.TransformPoint(chainPosition), chainAmount);
			// Hands seat at the stronger of the swing and the chain, so a chained spear stays in
			// the hands while blending.
			float seat = Mathf.Max(attackBlend, chainAmount);
			Quaternion rotation = Quaternion.Slerp(chainedRotation, swung.rotation, attackBlend);
			Vector3 position = Vector3.Lerp(chainedPosition, swung.position, attackBlend);
			Pose solved = new Pose(position, rotation);
			// Between 0.53 and 0.8 of a slam the spear is snapped onto the ground; captured ramps
			// in by 0.6 and out from 0.72 so it does not jump.
			if (slam && attackPhase >= 0.53f && attackPhase <= 0.8f) {
				// Around impact the blade is pulled onto the ground surface.
				Pose snapped = SnapSlamToSurface(solved, out Vector3 _, out Vector3 _);
				float captured = Mathf.InverseLerp(0.53f, 0.6f, attackPhase) * (1f - Mathf.InverseLerp(0.72f, 0.8f, attackPhase));
				solved.position = Vector3.Lerp(position, snapped.position, captured);
			}
			// Seating and clearing run after the snap, so arm reach and torso clearance take
			// priority over contact.
			solved.position = Vector3.Lerp(solved.position, SeatSpear(solved).position, seat);
			solved = ClearTorso(solved);
			// The mount takes the blended rotation; only the position was seated and cleared.
			spear.mount.SetPositionAndRotation(solved.position, rotation);
			// The hands are seated last, onto the grips as they are after the mount moved.
			SeatHand(rightArm, spear.LeadGrip, spear.carry.localPosition, rotation * Quaternion.Inverse(spear.carry.localRotation), 1f, seat);
			SeatHand(leftArm, spear.SupportGrip, supportPalmLocal, rotation * supportWristFromSpear, -1f, seat);
			int bit = 1 << attackStep;
			// Logs the lead grip's height above shoulder level once per step during the wind-up
			// window.
			if (!slam && attackPhase >= 0.19f && attackPhase <= 0.28f && (observedWindups & bit) == 0) {
				observedWindups |= bit;
				float armpit = (leftArm.upper.position.y + rightArm.upper.position.y) * 0.5f;
				Log.Debug($"DALVEVIK spear wind-up: step {attackStep + 1}, lead grip {spear.LeadGrip.y - armpit:F2}m above shoulder height.");
			}
			// Logs how far each hand ended from its grip, once per step, mid-swing or in the slam
			// contact window.
			if ((slam ? attackPhase >= 0.6f && attackPhase < 0.72f : power > 0.37f && power < 0.63f) && (observedSwings & bit) == 0) {
				observedSwings |= bit;
				float leadError = Vector3.Distance(spear.carry.position, spear.LeadGrip);
				Vector3 supportWorld = leftArm.end.TransformPoint(supportPalmLocal);
				float supportError = Vector3.Distance(supportWorld, spear.SupportGrip);
				Log.Debug($"DALVEVIK spear pose: step {attackStep + 1}, grip distances {leadError:F3}m / {supportError:F3}m.");
			}
		}

		void ClearCarryPose()
		{
			Pose current = new Pose(spear.mount.position, spear.mount.rotation);
			Pose cleared = ClearTorso(current);
			// If the spear does not intersect the torso, the carry pose is left untouched.
			if ((cleared.position - current.position).sqrMagnitude < 0.000001f) return;
			spear.mount.position = cleared.position;
			// Only the right hand is re-seated, keeping its current rotation.
			SeatHand(rightArm, spear.LeadGrip, spear.carry.localPosition, rightArm.end.rotation, 1f, 1f);
		}

		Pose SeatSpear(Pose pose)
		{
			// At most three rounds of fitting to arm reach, then torso clearance; it stops early
			// once a clearing moves the spear less than 1 mm.
			for (int i = 0; i < 3; i++) {
				pose.position = FitSpearToArms(pose.position, pose.rotation);
				Pose cleared = ClearTorso(pose);
				if ((cleared.position - pose.position).sqrMagnitude < 0.000001f) return cleared;
				pose = cleared;
			}
			return pose;
		}

		// A one-way projection keeps the tight grips from becoming
		// body penetration. IK reacts after this, through the actual wrist sockets.
		Pose ClearTorso(Pose pose)
		{
			// Every sphere is scaled by the model's height scale, and they are applied hips to
			// head in order, so a later push can move the spear back into an earlier sphere.
			float scale = model.lossyScale.y;
			Vector3 abdomen = Vector3.Lerp(hips.position, chest.position, 0.48f);
			PushFromBody(ref pose, hips.position + model.up * (0.03f * scale), 0.21f * scale);
			PushFromBody(ref pose, abdomen, 0.205f * scale);
			PushFromBody(ref pose, chest.position + model.up * (0.055f * scale), 0.22f * scale);
			PushFromBody(ref pose, head.position + model.up * (0.08f * scale), 0.165f * scale);
			return pose;
		}

		void PushFromBody(ref Pose pose, Vector3 center, float radius)
		{
			Vector3 start = spear.HeelPosition(pose), axis = spear.BladePosition(pose) - start;
			// The nearest point on the heel-to-blade segment to the sphere centre is used;
			// clamping keeps it between the ends.
			float amount = Mathf.Clamp01(Vector3.Dot(center - start, axis) / axis.sqrMagnitude);
			Vector3 away = start + axis * amount - center;
			float distance = away.magnitude;
			if (distance >= radius) return;
			// If the centre is on the shaft there is no direction away, so the spear is pushed
			// along model forward, made perpendicular to the shaft.
			Vector3 outward = distance > 0.005f ? away / distance : Vector3.ProjectOnPlane(model.forward, axis).normalized;
			pose.position += outward * (radius - distance);
		}

		Pose SnapSlamToSurface(Pose pose, out Vector3 impact, out Vector3 normal)
		{
			Vector3 blade = spear.BladePosition(pose), up = model.up;
			impact = blade; normal = up;
			// The ray starts 0.85 above the blade tip and reaches 0.6 below it; with no hit, the
			// pose is unchanged and the impact is the tip with model up as normal.
			if (!Physics.Raycast(blade + up * 0.85f, -up, out RaycastHit hit, 1.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return pose;
			// The impact point is lifted 0.035 off the surface along its normal.
			impact = hit.point + hit.normal * 0.035f; normal = hit.normal;
			// Only vertical correction is applied, capped at 0.35 down and 0.5 up.
			pose.position += up * Mathf.Clamp(Vector3.Dot(impact - blade, up), -0.35f, 0.5f);
			return pose;
		}

		Vector3 FitSpearToArms(Vector3 position, Quaternion rotation)
		{
			Quaternion leadRotation = rotation * Quaternion.Inverse(spear.carry.localRotation), supportRotation = rotation * supportWristFromSpear;
			// Each shoulder is shifted by its grip offset less its palm offset, so clamping the
			// mount around the shifted point limits how far that arm has to reach.
			Vector3 leadOffset = spear.GripOffset(rotation, true) - leadRotation * Vector3.Scale(spear.carry.localPosition, rightArm.end.lossyScale);
			Vector3 supportOffset = spear.GripOffset(rotation, false) - supportRotation * Vector3.Scale(supportPalmLocal, leftArm.end.lossyScale);
			Vector3 leadShoulder = rightArm.upper.position - leadOffset, supportShoulder = leftArm.upper.position - supportOffset;
			float leadReach = rightArm.restLength * model.lossyScale.y * 0.96f;
			float supportReach = leftArm.restLength * model.lossyScale.y * 0.96f;
			// Five rounds of clamping to each arm's reach sphere, at 96 percent of rest length,
			// move the position toward where both spheres meet.
			for (int i = 0; i < 5; i++) {
				position = leadShoulder + Vector3.ClampMagnitude(position - leadShoulder, leadReach);
				position = supportShoulder + Vector3.ClampMagnitude(position - supportShoulder, supportReach);
			}
			return position;
		}

		void SeatHand(Limb arm, Vector3 grip, Vector3 handOffset, Quaternion handRotation, float side, float weight)
		{
			// The palm offset is rotated into the hand's target rotation and taken off the grip,
			// so the hand's socket, not its wrist, lands on the grip.
			Vector3 goal = grip - handRotation * Vector3.Scale(handOffset, arm.end.lossyScale);
			Vector3 elbow = arm.upper.position + model.TransformVector(new Vector3(side * 0.25f, -0.35f, -0.19f));
			arm.Reach(goal, elbow, weight);
			// The hand rotation blends with the same weight as the reach.
			arm.end.rotation = Quaternion.Slerp(arm.end.rotation, handRotation, weight);
		}

		void PointSpear(Vector3 direction, float weight)
		{
			// The hand rotates at only 82 percent of the weight, and the spear then follows it.
			Quaternion target = DALVEVIKSpearRig.Orient(model, direction, 0f);
			Quaternion spearRotation = Quaternion.Slerp(spear.carry.rotation, target, weight);
			rightArm.end.rotation = Quaternion.Slerp(rightArm.end.rotation, target * Quaternion.Inverse(spear.carry.localRotation), weight * 0.82f);
			spear.FollowHand(spearRotation);
		}

		// A small, body-relative rise and sway replaces the rigid idle pose. It is
		// applied only to the human model, so the animation-locked spear remains clean.
		void AnimateCalmIdle(float dt, bool available, bool armed)
		{
			// With no body the model is treated as grounded; otherwise the body must be in its
			// main state on the ground and moving slower than about 0.47 horizontally.
			bool grounded = !body || body.characterMotor && body.characterMotor.isGrounded && bodyState && bodyState.state is GenericCharacterMain && Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).sqrMagnitude < 0.22f;
			// Fades at 5.3 per second, about 0.19 seconds end to end.
			idleWeight = Mathf.MoveTowards(idleWeight, grounded & available ? 1f : 0f, dt * 5.3f);
			if (idleWeight <= 0.001f) return;
			// The instance ID shifts the breathing phase, so several characters do not breathe in
			// sync.
			float breath = Mathf.Sin(Time.time * 1.54f + (gameObject.GetInstanceID() % 37));
			float sideShift = Mathf.Sin(Time.time * 0.49f) * 0.012f;
			float gaze = Mathf.Sin(Time.time * 0.62f) * 3.2f;
			float weight = idleWeight;
			hips.position += model.TransformVector(new Vector3(sideShift, breath * 0.0045f, 0f)) * weight;
			chest.rotation = Quaternion.AngleAxis((-0.9f - breath * 0.78f) * weight, model.right) * chest.rotation;
			head.rotation = Quaternion.AngleAxis(gaze * weight, model.up) * head.rotation;
			ReachArm(leftArm, -1f, new Vector3(-0.132f, -0.52f, 0.11f + 0.018f * breath), 0.78f * weight);
			// When armed the right arm is left to the weapon routine.
			if (!armed) ReachArm(rightArm, 1f, new Vector3(0.14f, -0.53f, 0.1f - 0.018f * breath), 0.78f * weight);
		}

		// Driven by the elapsed scene clock, not the delayed remote presentation clock.
		void AnimateAwakening(float time)
		{
			// The collapse runs from 0.01 to 0.45 and is undone by the shout from 0.82 to 1.42.
			float collapse = IgnitionAwakening.Smooth(0.01f, 0.45f, time), shout = IgnitionAwakening.Smooth(0.82f, 1.42f, time);
			collapse *= 1f - shout;
			float uncrush = 1f - IgnitionAwakening.Smooth(2.32f, 2.72f, time);
			// The left foot steps between 1.28 and 1.94 and the right between 1.84 and 2.54;
			// uncrush fades the step weight from 2.32 to 2.72.
			float leftAge = Mathf.InverseLerp(1.28f, 1.94f, time), rightAge = Mathf.InverseLerp(1.84f, 2.54f, time);
			float weight = IgnitionAwakening.Smooth(1.15f, 1.44f, time) * uncrush;
			// alternation swings with the gap between the two step progresses, rocking the hips
			// and chest toward the stepping side.
			float alternation = Mathf.Sin((leftAge - rightAge) * Mathf.PI * 1.21f) * weight;
			// rightCrossing rises and falls between 0.49 and 1.99, pulling both hands inward and
			// up.
			float rightCrossing = IgnitionAwakening.Smooth(0.49f, 1.24f, time) * (1f - IgnitionAwakening.Smooth(1.41f, 1.99f, time));
			hips.position += model.TransformVector(new Vector3(0.05f * alternation, -0.11f * collapse, 0f));
			chest.rotation = Quaternion.AngleAxis(15f * collapse - 10f * rightCrossing - 3.5f * shout * uncrush, model.right) * chest.rotation;
			chest.rotation = Quaternion.AngleAxis(alternation * 7f, model.up) * chest.rotation;
			head.rotation = Quaternion.AngleAxis(8f * collapse - 4.5f * shout * uncrush, model.right) * head.rotation;
			ReachArm(leftArm, -1f, new Vector3(-0.15f - 0.12f * rightCrossing, -0.5f + 0.23f * collapse + rightCrossing * 0.12f, 0.13f - 0.25f * alternation), 0.94f);
			ReachArm(rightArm, 1f, new Vector3(0.14f + 0.12f * rightCrossing, -0.51f + 0.23f * collapse + rightCrossing * 0.12f, 0.11f + 0.23f * alternation), 0.94f);
			StepOut(leftLeg, -1f, leftAge, rightAge, weight, collapse);
			StepOut(rightLeg, 1f, rightAge, leftAge, weight, collapse);
		}

		void StepOut(Limb leg, float side, float step, float other, float weight, float brace)
		{
			float lift = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(step * Mathf.PI)), 1.35f);
			// The foot's forward offset is the gap between its smoothed progress and the other
			// foot's, times 0.45, so the stepping foot moves ahead and is then matched by the
			// other.
			float stride = (IgnitionAwakening.Smooth(0f, 1f, step) - IgnitionAwakening.Smooth(0f, 1f, other)) * 0.45f;
			// Reach weight rises from 0.64 to 0.99 as the step weight grows, and brace lifts the
			// feet slightly during the collapse.
			ReachFoot(leg, side, new Vector3(side * 0.09f, -0.83f + lift * 0.23f + brace * 0.056f, stride + 0.04f), Mathf.Clamp01(0.64f + weight * 0.35f));
			leg.SetFootPose(model, side, Mathf.Lerp(-9f, 15f, step) * lift, 0.92f);
		}
	}
}
