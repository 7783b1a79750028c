/*
 * Deals a dome's damage over time. Create builds a bare object holding the owner, the center and
 * the element (fire, lightning or radiant) and spawns its visuals. FixedUpdate then pulses on
 * bodies inside a radius that grows by RadiusAt: every 0.12 s while expanding and every 0.5 s
 * after. The object destroys itself when its duration ends, its owner is gone or no run exists.
 * The ignited set marks first contact, which decides eruption hits, shocks and stuns.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	internal sealed class FireDomeField : MonoBehaviour {
		private const float PulseInterval = 0.5f;
		private readonly HashSet<HealthComponent> ignited = new HashSet<HealthComponent>();
		private readonly List<CharacterBody> targets = new List<CharacterBody>();
		private CharacterBody owner;
		private Vector3 center;
		private float age;
		private float nextPulse;
		private float burnMultiplier;
		private float maximumRadius;
		private bool lightning;
		private bool radiant;

		private string Element => radiant ? "light" : lightning ? "lightning" : "fire";

		/// <summary>
		/// This is ease-out growth from 12% to the full radius. At half the expansion time,
		/// normalized 0.5 gives 1 - 0.25 = 0.75, and lerp(0.12, 1, 0.75) = 0.78 of the radius.
		/// </summary>
		internal static float RadiusAt(float age, float radius = DALVEVIKStaticValues.fireDomeRadius) {
			float normalized = Mathf.Clamp01(age / DALVEVIKStaticValues.fireDomeExpansionTime);
			return Mathf.Lerp(0.12f, 1f, 1f - Mathf.Pow(1f - normalized, 2f)) * radius;
		}

		internal static void Create(CharacterBody owner, Vector3 center, bool lightning, bool radiant = false) {
			var field = new GameObject(radiant ? "DALVEVIK Radiant Dome Damage"
				: lightning ? "DALVEVIK Lightning Dome Damage" : "DALVEVIK Fire Dome Damage").AddComponent<FireDomeField>();
			field.owner = owner;
			field.center = center;
			field.lightning = lightning;
			field.radiant = radiant;
			field.maximumRadius = radiant ? DALVEVIKStaticValues.radiantDomeRadius : DALVEVIKStaticValues.fireDomeRadius;
			field.transform.position = center;
			if (radiant) {
				DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Dome, center, Vector3.forward, field.maximumRadius, DALVEVIKStaticValues.fireDomeDuration);
			} else if (lightning) {
				DALVEVIKLightning.Dome(center);
			} else {
				DotController.DotDef burn = DotController.GetDotDef(DotController.DotIndex.Burn);
				// Divides out the burn definition's own coefficient and folds in its tick
				// interval, so the dome's burn strength is set by fireDomeBurnPerSecond.
				field.burnMultiplier = DALVEVIKStaticValues.fireDomeBurnPerSecond * burn.interval / burn.damageCoefficient;
				EffectManager.SpawnEffect(DALVEVIKAssets.fireDomeEffect, new EffectData { origin = center }, true);
				DALVEVIKBlazeBurst.Spawn(center, owner.transform.forward, 5.8f, DALVEVIKBlazeBurst.Kind.Dome);
			}
			Log.Debug($"DALVEVIK {field.Element} dome: formed at {center}, radius {field.maximumRadius:F0}m.");
		}

		private void FixedUpdate() {
			age += Time.fixedDeltaTime;
			if (!owner || age >= DALVEVIKStaticValues.fireDomeDuration || !Run.instance) {
				Log.Debug($"DALVEVIK {Element} dome: struck {ignited.Count} distinct targets.");
				Destroy(gameObject);
				return;
			}
			if (age < nextPulse) {
				return;
			}
			bool expanding = age <= DALVEVIKStaticValues.fireDomeExpansionTime;
			nextPulse = age + (expanding ? 0.12f : PulseInterval);
			float radius = RadiusAt(age, maximumRadius);
			targets.Clear();
			// The loop walks a copy taken this pulse, so changes to the live instance list while
			// damage is dealt do not affect it.
			targets.AddRange(CharacterBody.readOnlyInstancesList);
			foreach (CharacterBody target in targets) {
				// Any body sharing the owner's body index is skipped, the owner included. Fire
				// hits every team, while lightning and radiant hit only enemy teams.
				if (!target || target.bodyIndex == owner.bodyIndex || !target.healthComponent || !target.healthComponent.alive ||
					((lightning || radiant) && !TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex).HasTeam(target.teamComponent.teamIndex))) {
					continue;
				}
				Vector3 position = target.corePosition - center;
				// Bodies more than 2.5 m below the center are excluded. Above that, the test is a
				// plain sphere of the current radius.
				if (position.y < -2.5f || position.sqrMagnitude > radius * radius) {
					continue;
				}
				bool firstContact = ignited.Add(target.healthComponent);
				if (lightning || radiant) {
					Arc(target, firstContact, expanding);
				} else {
					Burn(target, expanding && firstContact);
				}
			}
		}

		private void Arc(CharacterBody target, bool firstContact, bool expanding) {
			// During expansion a body is struck only once, on first contact. After expansion,
			// every pulse hits it.
			if (expanding && !firstContact) {
				return;
			}
			Vector3 targetPosition = target.corePosition;
			// The bolt or pillar is drawn on first contact, and otherwise only when age / 0.5
			// rounds to an even number: age 1.0 gives 2 and draws, while age 1.5 gives 3 and does
			// not.
			if (firstContact || (Mathf.RoundToInt(age / PulseInterval) % 2) == 0) {
				if (radiant) {
					DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Pillar, targetPosition - Vector3.up,
						Vector3.up, 3.8f, 0.34f);
				} else {
					DALVEVIKLightning.Bolt(Vector3.Lerp(center, targetPosition, 0.56f)
						+ Vector3.up * 2.2f, targetPosition, 0.36f);
				}
			}
			HealthComponent health = target.healthComponent;
			// Expanding pulses use the eruption coefficient with an upward shove. Later pulses
			// deal 0.9 times the owner's damage with no force, and no pulse can proc.
			var damage = new DamageInfo {
				attacker = owner.gameObject,
				inflictor = gameObject,
				damage = owner.damage * (expanding ? DALVEVIKStaticValues.fireDomeEruptionDamage : 0.9f),
				position = targetPosition,
				force = expanding ? Vector3.up * 360f : Vector3.zero,
				procCoefficient = 0f
			};
			damage.damageType = new DamageTypeCombo {
				damageType = DamageType.AOE |
					(firstContact ? (radiant ? DamageType.Stun1s : DamageType.Shock5s) : 0),
				damageSource = DamageSource.Special
			};
			health.TakeDamage(damage);
		}

		private void Burn(CharacterBody target, bool eruption) {
			var health = target.healthComponent;
			if (eruption) {
				var hit = new DamageInfo {
					attacker = owner.gameObject, inflictor = gameObject, damage = owner.damage * DALVEVIKStaticValues.fireDomeEruptionDamage,
					position = target.corePosition,
					force = (target.corePosition - center).normalized * 400f + Vector3.up * 360f,
					damageType = new DamageTypeCombo {
						damageType = DamageType.AOE,
						damageSource = DamageSource.Special
					},
					damageColorIndex = DamageColorIndex.Item,
					procCoefficient = 0.65f
				};
				health.TakeDamage(hit);
				// The global on-hit and on-all handlers are invoked here for the eruption, and
				// only when the hit was not rejected.
				if (!hit.rejected && GlobalEventManager.instance) {
					GlobalEventManager.instance.OnHitEnemy(hit, target.gameObject);
					GlobalEventManager.instance.OnHitAll(hit, target.gameObject);
				}
			}
			if (!health.alive) {
				return;
			}
			// A 0.7 s burn, capped at one stack from this attacker, outlasts the 0.5 s gap between
			// pulses, so a body staying inside keeps burning as each pulse applies it again.
			var burn = new InflictDotInfo {
				attackerObject = owner.gameObject,
				victimObject = target.gameObject,
				dotIndex = DotController.DotIndex.Burn,
				duration = 0.7f,
				damageMultiplier = burnMultiplier,
				maxStacksFromAttacker = 1
			};
			DotController.InflictDot(ref burn);
		}
	}
}
