/*
 * Draws one fire dome with four manually fed particle systems and a point light. CreatePrefab
 * caches the shared fire materials and registers an unpooled effect prefab. Each instance builds
 * its systems in Start and samples the ground under the rim once. Update then emits batches 30
 * times a second on a hemisphere whose radius follows FireDomeField.RadiusAt, so the picture grows
 * with the damage field. Emission and light fade from 5.9 s to the dome duration, and the object
 * removes itself at 7.35 s.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	/// <summary>Independent, non-pooled renderer for one Blaze dome.</summary>
	internal sealed class FireDomeVisual : MonoBehaviour {
		private const int GroundSamples = 48;
		private const float EmissionStep = 1f / 30f;
		private static readonly Color ember = new Color(0.72f, 0.075f, 0.016f);
		private static readonly Color flame = new Color(1f, 0.72f, 0.21f);
		private static Material flameMaterial;
		private static Material smokeMaterial;
		private static Material emberMaterial;
		private readonly float[] groundHeight = new float[GroundSamples];
		private readonly System.Random random = new System.Random();
		private ParticleSystem fire;
		private ParticleSystem hot;
		private ParticleSystem smoke;
		private ParticleSystem embers;
		private Light glow;
		private float age;
		private float emissionTimer;

		/// <summary>
		/// This must run before any instance starts, since Start destroys an instance whose flame
		/// material was never set.
		/// </summary>
		internal static GameObject CreatePrefab() {
			DALVEVIKFireArt.Prepare();
			flameMaterial = DALVEVIKFireArt.Flame;
			smokeMaterial = DALVEVIKFireArt.Smoke;
			emberMaterial = DALVEVIKFireArt.Spark;
			var template = new GameObject("Fire dome template");
			var effect = template.AddComponent<EffectComponent>();
			effect.applyScale = false;
			var attributes = template.AddComponent<VFXAttributes>();
			attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
			attributes.vfxIntensity = VFXAttributes.VFXIntensity.High;
			attributes.DoNotPool = true;
			template.AddComponent<FireDomeVisual>();
			// The template only serves as a builder: the clone becomes the registered prefab, and
			// the template object is destroyed.
			var prefab = PrefabAPI.InstantiateClone(template, "DALVEVIKFireDome", false);
			UnityEngine.Object.Destroy(template);
			ObbeZo.Modules.Content.CreateAndAddEffectDef(prefab);
			return prefab;
		}

		internal static Sprite CreateIcon() {
			var texture = new Texture2D(96, 96, TextureFormat.RGBA32, true) {
				name = "Fire Dome skill icon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
			};
			var pixels = new Color32[96 * 96];
			for (int y = 0; y < 96; ++y) {
				for (int x = 0; x < 96; ++x) {
					// Coordinates are centered on pixel column 48 and pixel row 27, with a taller
					// vertical scale. The ring below is therefore an ellipse, cut off by the
					// smoothstep just under that row.
					float horizontal = (x - 48f) / 37f;
					float vertical = (y - 27f) / 52f;
					float noise = Mathf.PerlinNoise(x * 0.12f + 7f, y * 0.081f + 12f);
					float radius = Mathf.Sqrt(horizontal * horizontal + vertical * vertical);
					float arc = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.9f - 0.13f * noise) * 8f)
						* Mathf.SmoothStep(0f, 1f, (vertical + 0.08f) * 12f);
					float groundLine = Mathf.Clamp01(1f - Mathf.Abs(vertical + 0.11f * (1f - horizontal * horizontal)) * 15f)
						* Mathf.Clamp01((1f - Mathf.Abs(horizontal)) * 8f);
					// Intensity drives both the ember-to-flame blend and the blend away from the
					// dark background, so faint pixels stay dark rather than red.
					float intensity = Mathf.Clamp01(Mathf.Max(arc * (0.65f + 0.35f * noise), groundLine)
						+ Mathf.Clamp01(1f - radius) * noise * 0.58f);
					pixels[y * 96 + x] = Color.Lerp(new Color(0.07f, 0.023f, 0.028f), Color.Lerp(ember, flame, intensity), intensity);
				}
			}
			texture.SetPixels32(pixels);
			texture.Apply(true, true);
			return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
		}

		private void Start() {
			if (!flameMaterial) {
				Destroy(gameObject);
				return;
			}
			// Emission is off on all four systems, so every particle comes from EmitFrame. The
			// capacity argument caps how many particles each system keeps alive.
			fire = MakeFlow("Rolling flame", flameMaterial, 710, 1.36f, 0.87f);
			DALVEVIKFireArt.AnimateFlame(fire, 1.66f);
			hot = MakeFlow("Hot flame cores", flameMaterial, 165, 1.13f, 0.89f);
			DALVEVIKFireArt.AnimateFlame(hot, 1.15f);
			smoke = MakeFlow("Rising smoke", smokeMaterial ? smokeMaterial : flameMaterial, 360, 1.9f, 0.57f);
			embers = MakeFlow("Windblown embers", emberMaterial ? emberMaterial : flameMaterial, 170, 0.52f, 0.91f);
			embers.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.055f;
			CaptureTerrain();
			var lightObject = new GameObject("Firelight");
			lightObject.transform.SetParent(transform, false);
			lightObject.transform.localPosition = Vector3.up * 1.7f;
			glow = lightObject.AddComponent<Light>();
			glow.type = LightType.Point;
			glow.color = new Color(1f, 0.52f, 0.23f);
			glow.shadows = LightShadows.None;
			glow.range = 21f;
			Log.Debug("DALVEVIK fire dome visual: animated flame, hot cores, smoke and cinders active.");
		}

		private void CaptureTerrain() {
			for (int sector = 0; sector < GroundSamples; ++sector) {
				float angle = sector * 2f * Mathf.PI / GroundSamples;
				Vector3 edge = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * DALVEVIKStaticValues.fireDomeRadius;
				// Rays start 4.5 m above each rim point and reach 8 m, so ground from 4.5 m above
				// to 3.5 m below the center is found. A miss leaves that sector at 0.
				if (Physics.Raycast(transform.position + edge + Vector3.up * 4.5f, Vector3.down,
					out RaycastHit hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
					groundHeight[sector] = hit.point.y - transform.position.y;
				}
			}
		}

		private ParticleSystem MakeFlow(string label, Material material, int capacity, float turbulence, float opacity) {
			var flowObject = new GameObject(label);
			flowObject.transform.SetParent(transform, false);
			var flow = flowObject.AddComponent<ParticleSystem>();
			// The new system is stopped and cleared before its modules are set, and it is played
			// only once configuration is done.
			flow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var main = flow.main;
			main.loop = true;
			main.playOnAwake = false;
			main.maxParticles = capacity;
			// Local space makes the particles follow the dome object and lets SampleDome positions
			// be given relative to it.
			main.simulationSpace = ParticleSystemSimulationSpace.Local;
			main.scalingMode = ParticleSystemScalingMode.Local;
			main.startSize3D = true;
			var emission = flow.emission;
			emission.enabled = false;
			var noise = flow.noise;
			noise.enabled = true;
			noise.strength = turbulence;
			noise.frequency = 0.38f;
			noise.scrollSpeed = 0.78f;
			noise.damping = true;
			noise.octaveCount = 2;
			noise.octaveMultiplier = 0.56f;
			var alpha = flow.colorOverLifetime;
			alpha.enabled = true;
			var fade = new Gradient();
			// Alpha rises to the given opacity by 17% of lifetime, drops to 64% of it by 57%, and
			// reaches zero at death.
			fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
				new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(opacity, 0.17f),
					new GradientAlphaKey(opacity * 0.64f, 0.57f), new GradientAlphaKey(0f, 1f) });
			alpha.color = fade;
			var renderer = flow.GetComponent<ParticleSystemRenderer>();
			renderer.sharedMaterial = material;
			renderer.renderMode = ParticleSystemRenderMode.Billboard;
			renderer.sortMode = ParticleSystemSortMode.Distance;
			renderer.maxParticleSize = 0.29f;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			flow.Play();
			return flow;
		}

		private void Update() {
			age += Time.deltaTime;
			if (age >= 7.35f) { Destroy(gameObject); return; }
			if (!fire) {
				return;
			}
			// Collapse stays at 1 until 5.9 s and eases to 0 at the dome duration. It scales both
			// the light and the particle count.
			float collapse = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.9f, DALVEVIKStaticValues.fireDomeDuration, age));
			float flicker = Mathf.PerlinNoise(age * 4.75f, 31.4f);
			// The exponential term adds a flash that starts at +1.5 and falls to about 0.12 by 0.5
			// s.
			glow.intensity = (0.48f + 0.42f * flicker + 1.5f * Mathf.Exp(-age * 5f)) * collapse;
			// Emission runs on its own 1/30 s clock, and the 0.1 s cap limits a hitch to three
			// batches. A 0.05 s frame emits one batch and carries 0.0167 s into the next frame.
			emissionTimer += Mathf.Min(Time.deltaTime, 0.1f);
			while (emissionTimer >= EmissionStep) {
				emissionTimer -= EmissionStep;
				EmitFrame(collapse);
			}
		}

		private void EmitFrame(float collapse) {
			float radius = FireDomeField.RadiusAt(age, DALVEVIKStaticValues.fireDomeRadius);
			float normalizedRadius = radius / DALVEVIKStaticValues.fireDomeRadius;
			// Batch size grows with the dome. At the 0.12 starting radius the lerp gives 0.683,
			// and 25 × 0.683 rounds to 17. At full size the batch is 25. Both values are before
			// collapse is applied.
			int count = Mathf.RoundToInt(25f * collapse * Mathf.Lerp(0.64f, 1f, normalizedRadius));
			for (int index = 0; index < count; ++index) {
				float angle = Chance() * 2f * Mathf.PI;
				float swirl = Mathf.PerlinNoise(Mathf.Cos(angle) * 3.2f + age * 0.63f, Mathf.Sin(angle) * 3.2f + 17f);
				// Every third particle sits in a low band up to 0.18. Raising Chance to the power
				// 2.2 biases the rest toward low heights, up to 0.96.
				float height = index % 3 == 0 ? Chance() * 0.18f : Mathf.Pow(Chance(), 2.2f) * 0.96f;
				Vector3 position = SampleDome(angle, height, radius, swirl);
				Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				// Outward speed is 3.5 when the dome is small and 0.68 at full size, so early
				// flames spread with the expansion.
				Vector3 velocity = Vector3.up * Mathf.Lerp(1.9f, 5.2f, swirl) + Tangent(angle) * Mathf.Lerp(0.5f, 2.3f, swirl)
					+ outward * Mathf.Lerp(3.5f, 0.68f, normalizedRadius);
				float puffWidth = Mathf.Lerp(2.8f, 6.1f, Chance() * swirl + 0.2f) * Mathf.Lerp(0.5f, 1f, normalizedRadius);
				var flameColor = Color.Lerp(new Color(0.76f, 0.53f, 0.36f, 0.68f), Color.white, swirl);
				flameColor.a *= Mathf.Lerp(1f, 0.35f, height);
				Puffs(fire, position, velocity, puffWidth, puffWidth * Mathf.Lerp(1.08f, 1.72f, Chance()),
					Mathf.Lerp(0.46f, 1.03f, Chance()), flameColor);
				// Indices 0, 3, 6 and so on also add a hot core at the base and a smoke puff.
				// Indices divisible by 5 add an ember.
				if (index % 3 == 0) {
					float pulse = Mathf.PerlinNoise(swirl * 6f, age * 0.74f);
					float spike = Mathf.Pow(pulse, 1.7f);
					Vector3 arcBase = SampleDome(angle, 0.012f, radius, swirl) - Vector3.up * 0.37f;
					Puffs(hot, arcBase, velocity * 0.52f + Vector3.up * (normalizedRadius * spike * 4.6f),
						puffWidth * 0.83f, puffWidth * (0.84f + 0.85f * spike),
						Mathf.Lerp(0.29f, 0.69f, Chance()), new Color(1f, 0.87f, 0.66f, 0.89f));
				}
				if (index % 3 == 0) {
					Color smokeColor = Color.Lerp(new Color(0.21f, 0.17f, 0.15f, 0.86f),
						new Color(0.42f, 0.36f, 0.33f, 0.63f), Chance());
					Puffs(smoke, position + Vector3.up * 1.25f, velocity * 1.18f + Vector3.right * 1.3f,
						puffWidth * 1.75f, puffWidth * 1.35f, Mathf.Lerp(0.95f, 1.65f, Chance()), smokeColor);
				}
				if (index % 5 == 0) {
					Vector3 origin = Vector3.Lerp(Vector3.up * 0.35f, position, 0.45f + 0.45f * Chance());
					float ember = Mathf.Lerp(0.08f, 0.24f, Chance());
					Puffs(embers, origin, velocity * 1.7f + Vector3.up * 1.6f, ember, ember * 1.65f,
						Mathf.Lerp(0.55f, 1.25f, Chance()), new Color(1f, 0.75f, 0.38f));
				}
			}
		}

		private Vector3 SampleDome(float angle, float height, float radius, float swirl) {
			// Height acts as the sine of elevation, so points lie on a hemisphere: horizontal
			// reach is radius × sqrt(1 − height²).
			float horizontal = radius * Mathf.Sqrt(1f - height * height);
			int sector = Mathf.Clamp(Mathf.FloorToInt(angle * GroundSamples / (2f * Mathf.PI)), 0, GroundSamples - 1);
			// The ground offset is scaled to the current radius and fades out by height 0.25, so
			// only the lower band follows the terrain.
			float ground = groundHeight[sector] * (radius / DALVEVIKStaticValues.fireDomeRadius) * (1f - Mathf.Clamp01(height * 4f));
			// Swirl moves each point up to 1.125 m in or out, and every point is lifted 0.47 m.
			return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (horizontal + (swirl - 0.5f) * 2.25f)
				+ Vector3.up * (height * radius + ground + 0.47f);
		}

		private static Vector3 Tangent(float angle) { return new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)); }
		private float Chance() { return (float)random.NextDouble(); }

		private void Puffs(ParticleSystem system, Vector3 position, Vector3 velocity, float width, float height,
			float lifetime, Color color) {
			// Each call emits exactly one particle, with a random roll within ±38 degrees and a
			// spin within ±25 degrees per second.
			var puff = new ParticleSystem.EmitParams {
				position = position, velocity = velocity, startSize3D = new Vector3(width, height, width),
				startLifetime = lifetime, startColor = color,
				rotation = Mathf.Lerp(-38f, 38f, Chance()), angularVelocity = Mathf.Lerp(-25f, 25f, Chance())
			};
			system.Emit(puff, 1);
		}
	}
}
