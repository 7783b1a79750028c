/*
 * Matches the secondary and special skills to the equipped primary. Each physics step classifies
 * the body as longsword (1), hammer (2) or neither (0). When that changes, the old weapon's
 * overrides are removed before the new one's are applied. OnDisable removes them and resets to 0,
 * so re-enabling applies them again from scratch.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	internal sealed class DALVEVIKWeaponComponent : MonoBehaviour {
		private const GenericSkill.SkillOverridePriority Priority = GenericSkill.SkillOverridePriority.Replacement;

		private CharacterBody body;
		private SkillLocator skills;
		private byte equippedWeapon;

		internal static bool UsesLongsword(CharacterBody candidate) {
			return candidate && candidate.skillLocator && candidate.skillLocator.primary &&
				DALVEVIKSurvivor.longswordPrimary && candidate.skillLocator.primary.baseSkill == DALVEVIKSurvivor.longswordPrimary;
		}

		internal static bool UsesLightHammer(CharacterBody candidate) {
			return candidate && candidate.skillLocator && candidate.skillLocator.primary &&
				DALVEVIKSurvivor.hammerPrimary && candidate.skillLocator.primary.baseSkill == DALVEVIKSurvivor.hammerPrimary;
		}

		private void Awake() {
			body = GetComponent<CharacterBody>();
			skills = GetComponent<SkillLocator>();
		}

		private void FixedUpdate() {
			byte desired = UsesLongsword(body) ? (byte)1 : UsesLightHammer(body) ? (byte)2 : (byte)0;
			if (desired == equippedWeapon) {
				return;
			}
			// Removal must run while equippedWeapon still holds the old value, since SetOverrides
			// picks its skills from that field.
			SetOverrides(false);
			equippedWeapon = desired;
			SetOverrides(true);
		}

		private void OnDisable() {
			SetOverrides(false);
			equippedWeapon = 0;
		}

		private void SetOverrides(bool add) {
			// Weapon 0 has no overrides. Unset calls pass the same source, skill and priority as
			// the matching set calls, and a missing skill def is skipped on both paths.
			if (!skills || equippedWeapon == 0) {
				return;
			}
			SkillDef secondary = equippedWeapon == 1 ? DALVEVIKSurvivor.longswordSecondary : DALVEVIKSurvivor.hammerSecondary;
			SkillDef special = equippedWeapon == 1 ? DALVEVIKSurvivor.longswordSpecial : DALVEVIKSurvivor.hammerSpecial;
			if (add) {
				if (secondary) {
					skills.secondary.SetSkillOverride(this, secondary, Priority);
				}
				if (special) {
					skills.special.SetSkillOverride(this, special, Priority);
				}
			} else {
				if (secondary) {
					skills.secondary.UnsetSkillOverride(this, secondary, Priority);
				}
				if (special) {
					skills.special.UnsetSkillOverride(this, special, Priority);
				}
			}
		}
	}
}
