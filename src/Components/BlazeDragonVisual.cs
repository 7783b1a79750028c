/*
 * Builds and animates a procedural dragon strike effect entirely from generated meshes, lines,
 * particles and lights, in a fire, lightning or radiant colour scheme. Spawned as a registered
 * effect, it opens a tear in the sky, flies a serpentine body from the tear down to the ground
 * along Trajectory, then swaps the body for an expanding ground ring and flash. Added by
 * CreateChaser instead, it skips the tear, follows ChasePath around the moon positions supplied by
 * DALVEVIKTwinDragonStrike, and uses the textured pursuit art. Materials and meshes are static and
 * built once on first use; each instance owns only its spine mesh and scene objects. Everything is
 * timed from the age field, with Contact marking the switch from dragon to impact.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObbeZo.Survivors.DALVEVIK.Components {
	/// <summary>
	/// Runs as a self-timed effect: Start builds every piece, Update redraws by age, and the object
	/// destroys itself after the impact fades.
	/// </summary>
	internal sealed class BlazeDragonVisual : MonoBehaviour {
		static readonly Color Gold = new Color(1f, 0.72f, 0.22f);
		static readonly Color Red = new Color(1f, 0.16f, 0.027f);
		/// <summary>
		/// Shared wing skeleton in wing-local space: the wrist joint and six fingertip points,
		/// ordered from the leading edge back toward the body. SculptPursuitWing and SculptMembrane
		/// both read them, so bones and membrane panels line up.
		/// </summary>
		static readonly Vector3 WingWrist = new Vector3(7.65f, .86f, .38f);
		static readonly Vector3[] WingTips = { new Vector3(19.4f, -.15f, -.65f), new Vector3(16.1f, -1.6f, -6.5f), new Vector3(12f, -2.55f, -10.9f), new Vector3(7.25f, -2f, -11.6f), new Vector3(2.1f, -.92f, -8.4f), new Vector3(.52f, -.45f, -4.3f) };
		/// <summary>
		/// Radiant wins over lightning, and fire is the fallback, so a radiant effect that also has
		/// the lightning flag still draws gold.
		/// </summary>
		Color Edge => radiant ? DALVEVIKRadiance.Amber : lightning ? DALVEVIKLightning.Electric : Red;
		Color Highlight => radiant ? DALVEVIKRadiance.WhiteGold : lightning ? new Color(0.82f, 0.95f, 1f) : Gold;
		/// <summary>
		/// Spine is SpineCount rings of Sides vertices each (26 × 12 = 312). GroundPoints includes
		/// a closing point that repeats the first angle.
		/// </summary>
		const int SpineCount = 26, Sides = 12, GroundPoints = 69, RiftPoints = 23;
		/// <summary>
		/// Local-space height and forward distance of the sky tear, where the descent path starts.
		/// </summary>
		const float RiftHeight = 48f, RiftDepth = 41f;
		/// <summary>
		/// Age in seconds at which the dragon reaches the ground and DrawImpact takes over from
		/// DrawDragon.
		/// </summary>
		float Contact => chasing ? (radiant ? DALVEVIKTwinDragonStrike.GoldenImpact : lightning ? DALVEVIKTwinDragonStrike.StormImpact : DALVEVIKTwinDragonStrike.FireImpact) : BlazeDragonImpact.DescentTime;
		/// <summary>
		/// Age at which flight progress starts counting; progress runs from 0 at Entry to 1 at
		/// Contact.
		/// </summary>
		float Entry => chasing ? (radiant ? .48f : lightning ? .35f : .22f) : .21f;
		/// <summary>
		/// Shared across all instances. PrepareMaterials assigns stroke last, and Start uses stroke
		/// being unset as the sign that none of these exist yet.
		/// </summary>
		static Material scales, belly, horn, gold, stormScales, stormPlates, stormHorns, stormEyes, stroke;
		static Mesh ellipsoid, spineFin, wing;
		/// <summary>
		/// tube is per instance, because its vertices are rewritten every frame, and it is
		/// destroyed in OnDestroy.
		/// </summary>
		Mesh tube; Transform serpent, head, jaw, leftWing, rightWing; Transform[] fins;
		LineRenderer spineGlow, riftBlack, riftGlow, riftCore, fissure, pressure;
		ParticleSystem impactSparks; Light flash, pursuitLight; LightningChannel[] riftForks, breathForks, groundForks; LineRenderer[] goldenBreath;
		/// <summary>
		/// Reused vertex and normal buffers sized to the whole spine, so each frame uploads without
		/// allocating.
		/// </summary>
		readonly Vector3[] tubeVertices = new Vector3[SpineCount * Sides], tubeNormals = new Vector3[SpineCount * Sides];
		readonly Vector3[] backbone = new Vector3[SpineCount], ridge = new Vector3[SpineCount], sky = new Vector3[RiftPoints], ring = new Vector3[GroundPoints];
		/// <summary>
		/// roared keeps the roar to a single call. radius is the final ground ring size and also
		/// sets the flash range. chaseAnchor is the scene origin in this object's local space.
		/// </summary>
		bool lightning, radiant, roared, chasing; float radius, age; Vector3 chaseAnchor;
		/// <summary>
		/// applyScale is turned off, so EffectData.scale does not scale the object; Start reads it
		/// as the ring radius instead. The template exists only to be cloned and is destroyed
		/// straight after.
		/// </summary>
		internal static GameObject CreatePrefab() {
			GameObject template = new GameObject("Heavenly Dragon template"); template.AddComponent<EffectComponent>().applyScale = false;
			VFXAttributes attributes = template.AddComponent<VFXAttributes>(); attributes.vfxPriority = VFXAttributes.VFXPriority.Always; attributes.vfxIntensity = VFXAttributes.VFXIntensity.High; attributes.DoNotPool = true; template.AddComponent<BlazeDragonVisual>();
			GameObject prefab = PrefabAPI.InstantiateClone(template, "DALVEVIKHeavenlyDragonEffect", false); Object.Destroy(template); Modules.Content.CreateAndAddEffectDef(prefab); return prefab;
		}
		/// <summary>
		/// Flags are set right after AddComponent and before Start runs, so Start sees chasing and
		/// skips reading EffectData. chaseAnchor lets ChasePath work in scene coordinates while the
		/// root sits at the landing point.
		/// </summary>
		internal static void CreateChaser(Transform scene, bool storm, bool radiant = false) {
			Transform root = Child(scene, radiant ? "Golden dragon chasing the moon" : storm ? "Lightning dragon chasing the moon" : "Fire dragon chasing the moon"); root.position = DALVEVIKTwinDragonStrike.DragonLanding(scene, storm, radiant); BlazeDragonVisual visual = root.gameObject.AddComponent<BlazeDragonVisual>(); visual.chasing = true; visual.lightning = storm; visual.radiant = radiant; visual.radius = 105f; visual.chaseAnchor = root.InverseTransformPoint(scene.position);
		}
		/// <summary>
		/// Materials must exist before any Line or Part call. Variant flags must be known before
		/// BuildDragon picks materials and breath type. The first frame is drawn here so nothing
		/// shows at the origin before the first Update.
		/// </summary>
		void Start() {
			if (!stroke) PrepareMaterials();
			// Radius is at least 34: an effect scale of 20 gives 34, and 60 gives 60.
			if (!chasing) { EffectData data = GetComponent<EffectComponent>().effectData; lightning = data.genericBool; radiant = data.genericUInt == 1; radius = Mathf.Max(34f, data.scale); BuildRift(); }
			BuildDragon(); BuildImpact(); if (!chasing) DrawRift(); DrawDragon();
		}
		void Update() {
			// The impact fades out by 1.49 s after Contact, so the extra 0.16 s is only margin
			// before destruction.
			age += Time.deltaTime; if (age > Contact + 1.65f) { Destroy(gameObject); return; }
			if (!chasing) DrawRift();
			float leadIn = chasing ? (radiant ? .93f : lightning ? .84f : 1.03f) : BlazeDragonRoar.LeadTime;
			// The roar fires in the window [Contact − leadIn, Contact). If a frame steps over that
			// whole window, no roar plays.
			if (!roared && age >= Contact - leadIn && age < Contact) { roared = true; BlazeDragonRoar.PlayAt(transform, leadIn, chasing, lightning, radiant); }
			if (age < Contact) DrawDragon(); else DrawImpact(age - Contact);
		}
		static void PrepareMaterials() {
			// Each shader is tried in turn, ending with Sprites/Default if neither standard shader
			// is found.
			Shader shader = Shader.Find("Standard") ?? Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Sprites/Default");
			scales = Surface(shader, "Charred scales", new Color(0.24f, 0.045f, 0.028f), Red * 0.23f);
			belly = Surface(shader, "Ember plates", new Color(0.64f, 0.13f, 0.026f), Red * 0.48f);
			horn = Surface(shader, "Heated horns and webbing", new Color(0.49f, 0.15f, 0.048f), Red * 0.36f);
			gold = Surface(shader, "White-hot eyes and teeth", Gold, Gold * 1.75f);
			stormScales = Surface(shader, "Storm dragon scales", new Color(0.055f, 0.1f, 0.18f), DALVEVIKLightning.Electric * 0.18f);
			stormPlates = Surface(shader, "Storm dragon belly", new Color(0.18f, 0.26f, 0.4f), DALVEVIKLightning.Electric * 0.42f);
			stormHorns = Surface(shader, "Storm dragon horns and membrane", new Color(0.12f, 0.18f, 0.36f), DALVEVIKLightning.Electric * 0.32f);
			stormEyes = Surface(shader, "Storm dragon eyes and teeth", new Color(0.66f, 0.86f, 1f), DALVEVIKLightning.Electric * 2.1f);
			// Assigned after all surface materials because Start treats a non-null stroke as
			// "everything prepared".
			stroke = new Material(Shader.Find("Sprites/Default") ?? shader) {
				name = "Heavenly Dragon flame edges"
			};
			ellipsoid = ForgeOrb();
			// A small pyramid: a four-point base in the y = 0 plane and one apex raised and pulled
			// back. It is used as horn, fang and dorsal fin for the effect-spawned dragon.
			spineFin = new Mesh {
				name = "Dragon crest", vertices = new[] {
					new Vector3(-0.27f, 0f, 0.66f), new Vector3(0.27f, 0f, 0.66f), new Vector3(0.32f, 0f, -0.92f), new Vector3(-0.32f, 0f, -0.92f), new Vector3(0f, 1.15f, -0.31f)
				}, triangles = new[] {
					0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, 3, 0, 1, 3, 1, 2
				}
			}; spineFin.RecalculateNormals();
			wing = ForgeWing();
		}
		/// <summary>
		/// Emission is set only when the shader exposes _EmissionColor, so on the Sprites/Default
		/// fallback the surfaces do not glow.
		/// </summary>
		static Material Surface(Shader shader, string label, Color color, Color emission) {
			Material material = new Material(shader) {
				name = label, color = color
			};
			if (material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", emission); } return material;
		}
		/// <summary>
		/// Three lines share the same points and stack by width: dark opening, coloured edge, thin
		/// bright core. The shared curve narrows both ends of the tear.
		/// </summary>
		void BuildRift() {
			riftBlack = Line(transform, "Sky tear opening", RiftPoints, lightning ? new Color(.075f, .085f, .22f) : new Color(.2f, .031f, .052f), 4.9f); riftGlow = Line(transform, "Sky tear edges", RiftPoints, Edge, 2.25f); riftCore = Line(transform, "Sky tear core", RiftPoints, Highlight, .42f);
			// Seven forks are made for the lightning variant only; DrawRift reads them under the
			// same flag.
			if (lightning) { riftForks = new LightningChannel[7]; for (int i = 0; i < riftForks.Length; i++) riftForks[i] = new LightningChannel(transform, 15, false, false, false); }
			AnimationCurve tear = new AnimationCurve(new Keyframe(0, .07f), new Keyframe(.25f, .73f), new Keyframe(.51f, 1), new Keyframe(.81f, .78f), new Keyframe(1, .04f)); riftBlack.widthCurve = riftGlow.widthCurve = riftCore.widthCurve = tear;
		}
		void DrawRift() {
			// open eases from 0 to 1 over the first 0.37 s. fade stays at 1 until 1.06 s, then
			// eases to 0 by 1.95 s.
			float open = Mathf.SmoothStep(0, 1f, age / .37f), fade = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.06f, 1.95f, age));
			float width = Mathf.Lerp(1.3f, 36f, open);
			for (int i = 0; i < sky.Length; i++) {
				// x spans ±width/2 across the tear; at full width 36 the ends sit at ±18. The
				// noise wobble is scaled by open, so a closed tear is flat.
				float t = i / (sky.Length - 1f), x = (t - .5f) * width, e = (Mathf.PerlinNoise(i * .83f, age * 3.1f + 3) - .5f) * (3.5f * open);
				sky[i] = new Vector3(x, RiftHeight + Mathf.Sin(t * 6.2f) * 3.1f + e, RiftDepth + Mathf.Cos(i * .41f) * 1.3f);
			}
			riftBlack.SetPositions(sky); riftGlow.SetPositions(sky); riftCore.SetPositions(sky); riftBlack.widthMultiplier = 4.9f * open * fade; riftGlow.widthMultiplier = 2.25f * open * fade; riftCore.widthMultiplier = .42f * open * fade;
			// Fork roots use tear points 2, 5, … 20, all inside the 23 points. The first three
			// lean left and the rest lean right. frame changes 24 times a second to reseed the
			// strokes.
			if (lightning) { int frame = (int)(age * 24); for (int i = 0; i < riftForks.Length; i++) { Vector3 root = sky[2 + i * 3], tip = root + new Vector3(i < 3 ? -5f : 7f, 7f + i * 1.9f, i % 2 == 0 ? 5f : -9f) * open; riftForks[i].Draw(root, tip, 2.7f * open, .16f, fade * open * (.52f + .45f * DALVEVIKLightning.Jitter(frame + i)), i * 17 + frame); } }
		}
		/// <summary>
		/// Built by PreparePursuitArt, which also creates the curved horn and membrane meshes used
		/// only by chasing or radiant dragons.
		/// </summary>
		static PursuitArt pursuitFire, pursuitStorm, pursuitGold; static Mesh curvedHorn, flightMembrane; static Material ivory, mouth;
		void BuildDragon() {
			// pursuitFire is used as the "already prepared" check for all the pursuit statics.
			if (chasing || radiant) { if (pursuitFire == null) PreparePursuitArt(); }
			PursuitArt art = radiant ? pursuitGold : lightning ? pursuitStorm : pursuitFire;
			// Chasing and radiant dragons take the textured pursuit palette; the plain fire and
			// storm dragons use the untextured statics. Eye material always comes from the plain
			// set.
			Material hide = chasing || radiant ? art.scales : lightning ? stormScales : scales, weave = chasing || radiant ? art.belly : lightning ? stormPlates : belly, horns = chasing || radiant ? art.horn : lightning ? stormHorns : horn, eye = lightning ? stormEyes : gold;
			// ChasePath divides by DragonSize, so the scaled-up body still follows an unscaled
			// path.
			serpent = Child(transform, "Articulated dragon"); if (chasing) serpent.localScale = Vector3.one * DALVEVIKTwinDragonStrike.DragonSize;
			// Vertices must be assigned before any triangle indices reference them; MarkDynamic
			// suits the per-frame rewrite.
			tube = new Mesh { name = "Deforming dragon spine" }; tube.MarkDynamic(); tube.vertices = tubeVertices;
			// u runs around each ring and v from head (0) to tail (1), so the tiling textures wrap
			// the body.
			if (chasing || radiant) { Vector2[] uv = new Vector2[tubeVertices.Length]; for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2((i % Sides) / (float)Sides, (i / Sides) / (SpineCount - 1f)); tube.uv = uv; }
			// Each quad between ring r and r+1 becomes two triangles. Sides 4–7 have normals with
			// a negative vertical part, so that underside strip goes to submesh 1 and the rest to
			// submesh 0.
			tube.subMeshCount = 2; List<int> body = new List<int>(), mouthLip = new List<int>(); for (int ring = 0; ring < SpineCount - 1; ring++) for (int side = 0; side < Sides; side++) {
				int a = ring * Sides + side, b = ring * Sides + (side + 1) % Sides; var target = side >= 4 && side < 8 ? mouthLip : body; target.Add(a); target.Add(b); target.Add(a + Sides); target.Add(b); target.Add(b + Sides); target.Add(a + Sides);
			}
			// Bounds are not recalculated here because DrawDragon recalculates them after every
			// vertex update.
			tube.SetTriangles(body, 0, false); tube.SetTriangles(mouthLip, 1, false);
			// The two materials match the two submeshes: hide for the back and sides, weave for
			// the underside strip.
			Part(serpent, "Serpentine scale plates", tube, hide, Vector3.zero, Vector3.one).sharedMaterials = new[] { hide, weave };
			// The jaw is its own transform hinged under the skull, so DrawDragon can open it by
			// rotating only jaw.
			head = Child(serpent, "Dragon skull"); Part(head, "Skull", ellipsoid, hide, new Vector3(0, .22f, 1.25f), new Vector3(3.8f, 2.7f, 4.5f)); Part(head, "Long snout", ellipsoid, weave, new Vector3(0, -.19f, 3.24f), new Vector3(2.55f, 1.42f, 3.85f)); jaw = Child(head, "Jaw hinge"); jaw.localPosition = new Vector3(0, -.69f, 1.45f); Part(jaw, "Lower jaw", ellipsoid, hide, new Vector3(0, -.12f, 1.55f), new Vector3(2.55f, .72f, 3.8f));
			// The loop runs for side −1 and +1, mirroring each eye, brow, horn and tooth row
			// across the skull.
			for (int side = -1; side <= 1; side += 2) {
				Vector3 brow = new Vector3(side * 1.34f, .55f, 2.15f); Part(head, "Burning eye", ellipsoid, eye, brow + new Vector3(side * .11f, -.15f, .43f), new Vector3(.45f, .29f, .88f)); Part(head, "Eye ridge", ellipsoid, horns, brow + new Vector3(0, .23f, 0), new Vector3(.7f, .36f, 1.68f)); Part(head, "Swept horn", chasing ? curvedHorn : spineFin, horns, new Vector3(side * 1.36f, .94f, .94f), new Vector3(1.55f, 2.75f, 2.6f)).transform.localRotation = Quaternion.Euler(-39, -side * 23, -side * 27);
				if (chasing) SculptPursuitHead(side, brow, art);
				int teethRows = chasing ? 6 : 3;
				for (int j = 0; j < teethRows; j++) {
					// Plain dragons get 3 teeth per side at along 0, 0.5 and 1; chasing dragons
					// get 6, evenly spaced from the back of the jaw toward the tip.
					float along = chasing ? j / (teethRows - 1f) : j / 2f; var fang = Part(jaw, "Fang", chasing ? curvedHorn : spineFin, chasing ? ivory : eye, new Vector3(side * Mathf.Lerp(.8f, .56f, along), .03f, Mathf.Lerp(1.3f, 2.36f, along)), new Vector3(.38f, .43f, .34f)); fang.transform.localRotation = Quaternion.Euler(0, 0, side * 14);
				}
			}
			// The breath origin sits just ahead of the snout; breath effects are parented here so
			// they follow the head.
			Transform breath = Child(head, "Dragon breath"); breath.localPosition = new Vector3(0, -.35f, 4.75f);
			if (radiant) { goldenBreath = new LineRenderer[5]; for (int i = 0; i < goldenBreath.Length; i++) { goldenBreath[i] = DALVEVIKRadiance.Strip(breath, "Solar breath filament", 18, false); if (chasing) goldenBreath[i].sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKRadiance.Filament); } }
			else if (lightning) { breathForks = new LightningChannel[3]; for (int i = 0; i < breathForks.Length; i++) breathForks[i] = new LightningChannel(breath, 14, false, false, chasing); }
			else { ParticleSystem flame = DALVEVIKBlazeAppearance.AddFlame(breath.gameObject, chasing ? 4.8f : 2.5f, chasing ? 58 : 42, chasing ? 24 : 12, false, chasing ? DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKFireArt.Flame) : null); if (chasing) DALVEVIKFireArt.AnimateFlame(flame, 1.5f); }
			// Wings are built after the head and before the fins; DrawDragon later places both
			// wings at spine ring 4.
			leftWing = BuildWing(-1); rightWing = BuildWing(1);
			// Nine fins, which DrawDragon seats on the even rings 0 to 16 along the ridge line.
			fins = new Transform[9]; for (int i = 0; i < fins.Length; i++) fins[i] = Part(serpent, "Dorsal ember blade", chasing ? curvedHorn : spineFin, horns, Vector3.zero, Vector3.one).transform;
			spineGlow = Line(serpent, "Glowing spine", SpineCount, Color.Lerp(Edge, Highlight, .55f), radiant ? .24f : chasing ? .105f : .21f);
			// The light starts at zero intensity; DrawDragon raises it with body growth and
			// progress.
			if (chasing) { spineGlow.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(spineGlow.sharedMaterial); pursuitLight = Child(serpent, "Re-entry light reflected on dragon").gameObject.AddComponent<Light>(); pursuitLight.type = LightType.Point; pursuitLight.color = radiant ? DALVEVIKRadiance.WhiteGold : lightning ? new Color(.37f, .61f, 1f) : new Color(1f, .44f, .19f); pursuitLight.range = 43; pursuitLight.shadows = LightShadows.None; pursuitLight.intensity = 0f; }
		}
		/// <summary>
		/// Returns the pivot that DrawDragon rotates. The membrane's x scale of −1 turns the left
		/// wing into a mirror image of the right.
		/// </summary>
		Transform BuildWing(float side) {
			Transform pivot = Child(serpent, side > 0 ? "Right wing" : "Left wing"); Transform shell = Child(pivot, "Wing membrane"); shell.localScale = new Vector3(side, 1, 1);
			if (chasing || radiant) { SculptPursuitWing(shell, radiant ? pursuitGold : lightning ? pursuitStorm : pursuitFire); return pivot; }
			Part(shell, "Folding membrane", wing, lightning ? stormHorns : horn, Vector3.zero, Vector3.one);
			// These three fingertips match vertices 3, 5 and 7 of ForgeWing, and the middle strut
			// point matches its wrist vertex, so the glowing struts run along the membrane's
			// edges.
			Vector3[] tips = { new Vector3(17.6f, -.35f, -1.6f), new Vector3(12.7f, -2f, -9.1f), new Vector3(7.9f, -1.7f, -11.5f) };
			foreach (Vector3 finger in tips) { var bone = Line(shell, "Glowing wing strut", 3, Color.Lerp(Edge, Highlight, .45f), .28f); bone.SetPositions(new[] { Vector3.zero, new Vector3(7.8f, .8f, .15f), finger }); }
			return pivot;
		}
		void DrawDragon() {
			// InverseLerp clamps, so progress stays in [0, 1]. body eases from 0.04 to 1 over 0.27
			// s after Entry and scales head, wings and ring radius, so the dragon swells out of
			// the tear.
			float progress = Mathf.InverseLerp(Entry, Contact, age), body = Mathf.SmoothStep(.04f, 1, Mathf.InverseLerp(Entry, Entry + .27f, age));
			leftWing.localScale = rightWing.localScale = head.localScale = Vector3.one * body;
			// Each ring samples the path slightly earlier than the one before it. The tail lags by
			// 0.49 of the flight (0.32 when chasing): at progress 0.2 the tail samples −0.29,
			// which lands on the path's backward extension.
			for (int i = 0; i < SpineCount; i++) { float lag = i * ((chasing ? .32f : .49f) / (SpineCount - 1f)); backbone[i] = chasing ? ChasePath(progress - lag) / DALVEVIKTwinDragonStrike.DragonSize : Trajectory(progress - lag); }
			for (int ring = 0; ring < SpineCount; ring++) {
				// Each ring faces from its next neighbour toward its previous one, so the frame
				// points toward the head. The end rings use themselves as one neighbour.
				int prev = Mathf.Max(0, ring - 1), next = Mathf.Min(ring + 1, SpineCount - 1); Quaternion rot = RoR2.Util.QuaternionSafeLookRotation(backbone[prev] - backbone[next], Vector3.up); float t = ring / (SpineCount - 1f);
				// Radius tapers from 1.57 at the head to 0.085 at the tail. Chasing adds a bump
				// centred at t = 0.24 (×1.18 there, ×0.83 far away) to thicken the neck and
				// shoulders.
				float radiusAt = Mathf.Lerp(1.57f, .085f, Mathf.Pow(t, 2.1f)) * body; if (chasing) radiusAt *= .83f + .35f * Mathf.Exp(-44 * (t - .24f) * (t - .24f));
				// theta = 0 puts side 0 on the ring's local up, so sides 4–7 fall on the underside
				// strip set up in BuildDragon.
				for (int side = 0; side < Sides; side++) { float theta = side * 2 * Mathf.PI / Sides; Vector3 normal = rot * new Vector3(Mathf.Sin(theta), Mathf.Cos(theta), 0); tubeNormals[ring * Sides + side] = normal; tubeVertices[ring * Sides + side] = backbone[ring] + normal * radiusAt; }
				// The ridge sits just above the surface, giving the spine glow and fins a line
				// along the top. Fin size grows with local radius, so fins shrink toward the tail.
				ridge[ring] = backbone[ring] + rot * Vector3.up * (radiusAt + .04f); if ((ring & 1) == 0 && ring / 2 < fins.Length) { Transform fin = fins[ring / 2]; fin.SetLocalPositionAndRotation(ridge[ring], rot); fin.localScale = Vector3.one * (.76f + radiusAt * .29f) * body; }
				// The jaw opens from 9° to 21° over the flight. After the roar, chasing dragons
				// add a snarl that peaks at 21° extra around progress 0.82 and closes again by
				// contact.
				if (ring == 0) { head.SetLocalPositionAndRotation(backbone[0], rot); float snarl = chasing && roared ? 21f * Mathf.Sin(Mathf.PI * Mathf.InverseLerp(.64f, 1, progress)) : 0; jaw.localRotation = Quaternion.Euler(9f + 12 * Mathf.SmoothStep(0, 1, progress) + snarl, 0, 0); }
				// 3.5π across the flight gives 1.75 wingbeats. Beat amplitude drops from 40° to
				// 17° after progress 0.42, so the wings settle as the dragon lands. The two wings
				// get opposite roll so they beat in mirror.
				if (ring == 4) { float flap = Mathf.Sin(progress * Mathf.PI * 3.5f - .8f), amp = Mathf.Lerp(40f, 17f, Mathf.InverseLerp(.42f, 1, progress)), glide = chasing ? 8f * Mathf.Sin(progress * 7 + (lightning ? .75f : 0)) : 0; leftWing.SetLocalPositionAndRotation(backbone[ring], rot * Quaternion.Euler(0, -16, glide - flap * amp)); rightWing.SetLocalPositionAndRotation(backbone[ring], rot * Quaternion.Euler(0, 16, glide + flap * amp)); }
			}
			// Normals come straight from the ring frames, so no normal recalculation is needed;
			// bounds must be refreshed because the body moves across the sky.
			tube.vertices = tubeVertices; tube.normals = tubeNormals; tube.RecalculateBounds(); spineGlow.SetPositions(ridge);
			// The light rides ahead of the shoulders and is offset to the dragon's outer side
			// (left for lightning, right otherwise).
			if (pursuitLight) { Transform bulb = pursuitLight.transform; Vector3 shoulder = backbone[2], forward = (backbone[0] - backbone[3]).normalized; bulb.localPosition = shoulder + forward * 4.5f + new Vector3(lightning ? -3.9f : 3.9f, 2.5f, 0); pursuitLight.intensity = body * Mathf.Lerp(2.3f, 5.8f, progress); }
			// Five filaments spiral out of the mouth, each phase offset by about 137.5° so they do
			// not overlap. Fill and width grow with body, and fill also grows with progress.
			if (radiant) for (int i = 0; i < goldenBreath.Length; i++) { var beam = goldenBreath[i]; float fill = body * (.44f + .49f * Mathf.Pow(progress, 1.8f)); DALVEVIKRadiance.Paint(beam, i < 2 ? Highlight : Edge, fill, (.42f - i * .045f) * body); for (int j = 0; j < beam.positionCount; j++) { float along = j / (float)(beam.positionCount - 1), angle = i * 2.39996f + along * 9 + age * 14, spread = along * (1.2f + i * .27f); beam.SetPosition(j, new Vector3(Mathf.Cos(angle) * spread, -.85f * along + Mathf.Sin(angle) * spread, along * (13.4f - i))); } }
			else if (lightning) { int frame = (int)(age * 27); for (int i = 0; i < breathForks.Length; i++) breathForks[i].Draw(Vector3.zero, new Vector3((i - 1) * 2.4f, -1.3f - i * .46f, 7.5f + i * 2.5f), 1.7f, .18f, body * (.58f + .37f * DALVEVIKLightning.Jitter(frame + i)), frame + i * 37); }
		}
		/// <summary>
		/// Local-space flight from the tear down to (0, 3.2, 0) just above the effect origin, with
		/// a sideways S-weave that is zero at both ends. Negative progress extends a straight line
		/// up and back so the lagging tail still has positions: −0.2 gives (3, 54.4, 33).
		/// </summary>
		static Vector3 Trajectory(float progress) {
			if (progress < 0) return new Vector3(-15f * progress, 51.8f - 13f * progress, RiftDepth + 40f * progress);
			float along = Mathf.SmoothStep(0, 1, progress); return new Vector3(Mathf.Sin(progress * Mathf.PI * 2) * Mathf.Sin(progress * Mathf.PI) * 15f, Mathf.Lerp(RiftHeight, 3.2f, Mathf.Pow(progress, 1.34f)), Mathf.Lerp(RiftDepth, 0, along) + Mathf.Sin(progress * Mathf.PI) * 7.1f);
		}
		/// <summary>
		/// Returns positions in this object's local space. Progress is clamped for the main curve,
		/// and only the negative part adds an offset that trails the tail behind the head.
		/// </summary>
		Vector3 ChasePath(float progress) {
			// The radiant path swoops from 83 above down to 12 below the moon-relative point. Over
			// the last 18% of the flight it blends to a fixed point 5.6 above the landing root.
			if (radiant) { float along = Mathf.Clamp01(progress), bowl = Mathf.Sin(along * Mathf.PI); Vector3 chase = DALVEVIKTwinDragonStrike.MoonCenter(along) + chaseAnchor + new Vector3(-19f * bowl + 15f * Mathf.Sin(along * 6) * bowl, Mathf.Lerp(83f, -12f, along * along), Mathf.Lerp(50f, -1f, along)), roof = new Vector3(0, 5.6f, 0); float duet = Mathf.SmoothStep(0, 1, (along - .82f) / .18f); return Vector3.Lerp(chase, roof, duet) + new Vector3(0, -90, 58) * Mathf.Min(0, progress); }
			// Lightning circles on the +x side and fire on −x, so two chasers mirror each other.
			// The undulation is zero at both ends because of the sin(πt) factor.
			float side = lightning ? 1f : -1f, t = Mathf.Clamp01(progress), undulation = Mathf.Sin(t * 5.8f + (lightning ? .86f : .15f)) * Mathf.Sin(t * Mathf.PI); Vector3 circle = DALVEVIKTwinDragonStrike.MoonCenter(t) + chaseAnchor;
			circle.x += side * (Mathf.Lerp(47, 22, t) + undulation * 13); circle.y += Mathf.Lerp(36, -18, Mathf.Pow(t, 2.15f)); circle.z += Mathf.Lerp(19, -4.5f, t) + undulation * 8.5f;
			// Over the last 12% of the flight the path blends to the point 5.6 above the root, so
			// both non-radiant dragons converge on their landing spots.
			Vector3 roofside = new Vector3(0, 5.6f, 0); float duel = Mathf.SmoothStep(0, 1, (t - .88f) / .12f); return Vector3.Lerp(circle, roofside, duel) + new Vector3(side * 13f, -62, 29) * Mathf.Min(0, progress);
		}
		/// <summary>
		/// Impact pieces are built up front but hidden. DrawImpact enables them on its first call.
		/// </summary>
		void BuildImpact() {
			fissure = Line(transform, "Rolling ground impact", GroundPoints, Edge, 2.55f); pressure = Line(transform, "Heavenly impact edge", GroundPoints, Highlight, .66f);
			// Ground forks exist only for the chasing lightning dragon; DrawImpact checks
			// groundForks for null before drawing them.
			if (chasing) { fissure.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKLightning.LineMaterial(true)); pressure.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKLightning.LineMaterial(true)); if (lightning) { groundForks = new LightningChannel[11]; for (int i = 0; i < groundForks.Length; i++) groundForks[i] = new LightningChannel(transform, 22, false, true, true); } }
			fissure.enabled = pressure.enabled = false;
			// Only the fire variant gets a ground eruption. The emitter is rotated to point up and
			// is created with a zero rate value; DrawImpact bursts it once.
			if (!lightning && !radiant) { GameObject fire = Child(transform, "Ground eruption").gameObject; fire.transform.localRotation = Quaternion.Euler(-90, 0, 0); impactSparks = DALVEVIKBlazeAppearance.AddFlame(fire, chasing ? 7.4f : 3.6f, 0, chasing ? 37 : 25, false, chasing ? DALVEVIKTwinDragonSky.AboveStorm(DALVEVIKFireArt.Flame) : null); if (chasing) DALVEVIKFireArt.AnimateFlame(impactSparks, 1.25f); }
			// Flash range follows the ring size, so a radius of 105 gives 126.
			Transform lightTransform = Child(transform, "Impact light"); lightTransform.localPosition = Vector3.up * 5.2f; flash = lightTransform.gameObject.AddComponent<Light>(); flash.type = LightType.Point; flash.color = Highlight; flash.range = radius * 1.2f; flash.intensity = 0;
		}
		void DrawImpact(float elapsed) {
			// Uses the serpent's active state as a one-shot flag: on the first impact frame the
			// body is hidden, the rings appear, and 84 particles burst once.
			if (serpent.gameObject.activeSelf) { serpent.gameObject.SetActive(false); fissure.enabled = pressure.enabled = true; if (impactSparks) impactSparks.Emit(84); }
			// The ring expands with a cubic ease-out from 2.5 to radius over 0.66 s; at 0.33 s it
			// covers 87.5% of the distance. Width fades between 0.35 s and 1.49 s.
			float spread = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / .66f), 3), outer = Mathf.Lerp(2.5f, radius, spread), fade = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.35f, 1.49f, elapsed));
			// Angles use i mod 68, so the last point repeats the first and closes the loop. The
			// lightning jitter is seeded by the same index, so the seam matches.
			for (int i = 0; i < ring.Length; i++) { float angle = i % (ring.Length - 1) * 2 * Mathf.PI / (ring.Length - 1); int frame = i % (ring.Length - 1); float jagged = lightning ? .96f + DALVEVIKLightning.Jitter(frame * 37 + (int)(elapsed * 23)) * .08f : 1 + .014f * Mathf.Sin(angle * 12 + elapsed * 15); ring[i] = new Vector3(Mathf.Cos(angle) * outer * jagged, .84f + Mathf.Sin(angle * 9) * .48f, Mathf.Sin(angle) * outer * jagged); }
			fissure.SetPositions(ring); pressure.SetPositions(ring); fissure.widthMultiplier = fade * (chasing ? 2.1f : 2.7f); pressure.widthMultiplier = fade * (chasing ? .42f : .64f);
			if (groundForks != null) DrawImpactBranches(elapsed, outer);
			// Exponential decay: the chasing flash falls from 11 to about 1 after 0.3 s.
			flash.intensity = (chasing ? 11f : 7f) * Mathf.Exp(-elapsed * 7.8f);
		}
		static Transform Child(Transform parent, string label) { var target = new GameObject(label).transform; target.SetParent(parent, false); return target; }
		/// <summary>
		/// Shadows are turned off on every generated part.
		/// </summary>
		static MeshRenderer Part(Transform parent, string label, Mesh mesh, Material material, Vector3 position, Vector3 size) { Transform target = Child(parent, label); target.localPosition = position; target.localScale = size; target.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = target.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; return renderer; }
		/// <summary>
		/// Lines draw in local space so they move with their parent. They use the static stroke
		/// material, which must already exist.
		/// </summary>
		static LineRenderer Line(Transform parent, string label, int points, Color color, float width) { var line = Child(parent, label).gameObject.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = stroke; line.startColor = line.endColor = color; line.widthMultiplier = width; line.positionCount = points; line.numCornerVertices = 2; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; return line; }
		/// <summary>
		/// A UV sphere of diameter 1, so a Part size vector gives the final dimensions directly. It
		/// has 18 latitude rings from pole to pole and 25 sides, with the seam closed by wrapping
		/// the side index rather than by a duplicate column.
		/// </summary>
		static Mesh ForgeOrb() {
			Vector3[] vertices = new Vector3[18 * 25], normals = new Vector3[vertices.Length]; Vector2[] uv = new Vector2[vertices.Length]; var triangles = new List<int>();
			for (int ring = 0; ring <= 17; ring++) for (int side = 0; side < 25; side++) {
				float phi = Mathf.PI * ring / 17f, theta = 2 * Mathf.PI * side / 25f; int i = ring * 25 + side;
				normals[i] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)); vertices[i] = normals[i] * .5f; uv[i] = new Vector2(side / 25f, ring / 17f);
				if (ring != 17) { int nextSide = ring * 25 + (side + 1) % 25; triangles.Add(i); triangles.Add(nextSide); triangles.Add(i + 25); triangles.Add(nextSide); triangles.Add(nextSide + 25); triangles.Add(i + 25); }
			}
			return new Mesh { name = "Dragon sculpt ellipsoid", vertices = vertices, normals = normals, uv = uv, triangles = triangles.ToArray() };
		}
		static Mesh ForgeWing() {
			// Eleven outline points of one wing face, with index 2 as the wrist hub.
			Vector3[] left = { new Vector3(0, 0, 0), new Vector3(4.2f, .6f, 2.1f), new Vector3(7.8f, .8f, .15f), new Vector3(17.6f, -.35f, -1.6f), new Vector3(14.2f, -.72f, -3.45f), new Vector3(12.7f, -2, -9.1f), new Vector3(10.4f, -1.1f, -7), new Vector3(7.9f, -1.7f, -11.5f), new Vector3(5.25f, -.9f, -7.8f), new Vector3(2.65f, -.5f, -10.4f), new Vector3(.6f, 0, -5.28f) };
			// The triangles fan from the wrist to the scalloped outer edge. The point list is
			// copied twice so front and back faces get separate normals.
			var triangles = new List<int> { 0, 1, 2, 2, 3, 4, 2, 4, 5, 2, 5, 6, 2, 6, 7, 2, 7, 8, 2, 8, 9, 2, 9, 10, 0, 2, 10 }; Vector3[] both = new Vector3[left.Length * 2]; left.CopyTo(both, 0); left.CopyTo(both, left.Length);
			// Reading the index list backwards reverses each triangle's winding. Offsetting by the
			// point count makes these the back faces on the second copy.
			for (int i = triangles.Count - 1; i >= 0; i--) triangles.Add(triangles[i] + left.Length);
			Mesh target = new Mesh { name = "Scalloped dragon wing", vertices = both, triangles = triangles.ToArray() }; target.RecalculateNormals(); return target;
		}
		/// <summary>
		/// Only the per-instance spine mesh is freed; shared statics stay for later instances.
		/// </summary>
		void OnDestroy() { if (tube) Destroy(tube); }
		static void PreparePursuitArt() {
			Shader shader = Shader.Find("Standard") ?? Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Sprites/Default");
			// One scale texture and one membrane texture are shared by all three pursuit palettes.
			Texture2D overlappingScales = PaintHide(false), stretchedWings = PaintHide(true);
			pursuitFire = MakePursuitPalette(shader, overlappingScales, stretchedWings, false);
			pursuitStorm = MakePursuitPalette(shader, overlappingScales, stretchedWings, true);
			pursuitGold = new PursuitArt {
				scales = HideSurface(shader, "Ancient gold dragon scales", new Color(.82f, .54f, .18f), overlappingScales, new Vector2(2.8f, 3.6f), .37f, 1.45f),
				belly = HideSurface(shader, "Polished ivory-gold plates", new Color(.98f, .72f, .34f), overlappingScales, new Vector2(1.2f, 3.1f), .34f, 1.5f),
				horn = HideSurface(shader, "Bronze-gold horns", new Color(.74f, .47f, .17f), overlappingScales, new Vector2(1.25f, .82f), .28f, 1.15f),
				membrane = HideSurface(shader, "Golden wing membranes", new Color(.84f, .55f, .21f), stretchedWings, Vector2.one, .26f, 1.38f)
			};
			// ivory is used for chasing teeth; mouth for sockets, nostrils and the mouth lining.
			ivory = Surface(shader, "Weathered dragon ivory", new Color(.76f, .71f, .6f), new Color(.21f, .18f, .12f)); mouth = Surface(shader, "Dragon mouth and sockets", new Color(.11f, .058f, .052f), new Color(.085f, .036f, .03f));
			curvedHorn = SculptHorn(); flightMembrane = SculptMembrane();
		}

		static PursuitArt MakePursuitPalette(Shader shader, Texture2D scales, Texture2D wings, bool storm) {
			// Storm colours are cool blue-grey and fire colours are warm brown-red, one for each
			// of the scales, belly, horns and membrane.
			Color scaleColor = storm ? new Color(.29f, .42f, .56f) : new Color(.48f, .24f, .16f), plates = storm ? new Color(.46f, .52f, .6f) : new Color(.56f, .38f, .25f), spikes = storm ? new Color(.35f, .43f, .54f) : new Color(.48f, .31f, .23f), veins = storm ? new Color(.33f, .43f, .57f) : new Color(.56f, .29f, .23f);
			return new PursuitArt { scales = HideSurface(shader, "Overlapping dragon scales", scaleColor, scales, new Vector2(2.5f, 3.4f), .22f), belly = HideSurface(shader, "Overlapping underside plates", plates, scales, new Vector2(1.2f, 3.1f), .28f), horn = HideSurface(shader, "Weathered dragon keratin", spikes, scales, new Vector2(1.25f, .82f), .15f), membrane = HideSurface(shader, "Veined dragon wing membrane", veins, wings, Vector2.one, .22f) };
		}
		/// <summary>
		/// Emission is the base colour times the factor, which defaults to 0.78. Each shader
		/// setting is applied only when the shader has that property, so the fallback shaders still
		/// work.
		/// </summary>
		static Material HideSurface(Shader shader, string name, Color color, Texture2D map, Vector2 tiles, float sheen, float emission = .78f) {
			Material target = Surface(shader, name, color, color * emission); target.mainTexture = map; target.mainTextureScale = tiles; if (target.HasProperty("_Glossiness")) target.SetFloat("_Glossiness", sheen);
			if (target.HasProperty("_SpecularHighlights")) { target.SetFloat("_SpecularHighlights", 0); target.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); } if (target.HasProperty("_GlossyReflections")) { target.SetFloat("_GlossyReflections", 0); target.EnableKeyword("_GLOSSYREFLECTIONS_OFF"); }
			// The hide texture also masks the emission, so scale grooves stay darker in the glow.
			if (target.HasProperty("_EmissionMap")) { target.SetTexture("_EmissionMap", map); target.SetTextureScale("_EmissionMap", tiles); } return target;
		}
		/// <summary>
		/// Procedurally paints a 256 × 256 grey pattern with mipmaps and repeat wrap. Apply(true,
		/// true) builds the mip chain and releases the CPU-side copy.
		/// </summary>
		static Texture2D PaintHide(bool wing) {
			Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = wing ? "Dragon leathery veins" : "Dragon raised scales", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Repeat };
			Color32[] pixels = new Color32[256 * 256]; for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
				float u = x / 256f, v = y / 256f, blotch = Mathf.PerlinNoise(u * 65 + 9, v * 48 + 21), granule = Mathf.PerlinNoise(u * 9 + 17, v * 13 + 81), intensity;
				// Veins form where the sine wave nears zero and are bent by noise. They fade in
				// from v = 0 and reach full strength near v = 0.68.
				if (wing) { float veinWave = Mathf.Abs(Mathf.Sin((u * 16 + granule * .36f + Mathf.Sin(v * 18) * .2f) * Mathf.PI)), vein = Mathf.Clamp01((.36f - veinWave) * 2.4f) * Mathf.SmoothStep(0, 1, v * 1.48f); intensity = .68f + granule * .25f + blotch * .09f - vein * .48f; }
				else { float row = v * 17f, col = u * 15f + Mathf.Floor(row) * .5f, local = Mathf.Repeat(row, 1), lane = Mathf.Abs(Mathf.Repeat(col, 1) - .5f), foldLine = Mathf.Clamp01((lane + Mathf.Abs(local - .55f) * .63f - .49f) * 9f), overlap = Mathf.Clamp01(1 - lane * 2.3f) * Mathf.Sin(local * Mathf.PI); intensity = .59f + overlap * .25f + blotch * .18f + granule * .09f - foldLine * .45f; }
				// Green and blue are scaled to 98% and 96% of red, giving the grey a slight warm
				// tint.
				pixels[y * 256 + x] = new Color(intensity, intensity * .98f, intensity * .96f, 1);
			}
			texture.SetPixels32(pixels); texture.Apply(true, true); return texture;
		}
		/// <summary>
		/// Adds the extra head detail used only by chasing dragons. It is called once per side from
		/// BuildDragon, after the brow position is known.
		/// </summary>
		void SculptPursuitHead(int side, Vector3 brow, PursuitArt art) {
			Part(head, "Recessed eye socket", ellipsoid, mouth, brow + new Vector3(side * .06f, -.16f, .32f), new Vector3(.68f, .38f, .96f));
			Part(head, "Overlapping cheek armor", ellipsoid, art.scales, new Vector3(1.46f * side, -.2f, 1.27f), new Vector3(.95f, 1.05f, 2.25f)).transform.localRotation = Quaternion.Euler(-16, 11 * side, 17 * side);
			Part(head, "Nostril", ellipsoid, mouth, new Vector3(.79f * side, .14f, 4.3f), new Vector3(.3f, .14f, .44f));
			Part(jaw, "Folded mouth lining", ellipsoid, mouth, new Vector3(0, .1f, 1.81f), new Vector3(1.88f, .28f, 2.64f));
			// Three barbs per side shrink from 0.75 to 0.51 and step back along the cheek.
			for (int j = 0; j < 3; j++) { float size = .75f - j * .12f; Part(head, "Swept jaw barb", curvedHorn, art.horn, new Vector3(side * (1.34f + j * .055f), -.18f + j * .12f, .69f - j * .65f), new Vector3(size, size * 1.5f, size)).transform.localRotation = Quaternion.Euler(-56, side * 28, -side * 62); }
		}
		/// <summary>
		/// Builds a pursuit wing from bones between the fixed joints plus the curved membrane. Only
		/// the first five fingertips get finger bones; the sixth point only bounds the last
		/// membrane panel.
		/// </summary>
		void SculptPursuitWing(Transform shell, PursuitArt art) {
			Vector3 elbow = new Vector3(3.9f, .44f, 1.26f);
			Part(shell, "Bowed leather flight membrane", flightMembrane, art.membrane, Vector3.zero, Vector3.one);
			Bone(shell, "Shoulder to elbow", Vector3.zero, elbow, .4f, art.horn); Bone(shell, "Elbow to wrist", elbow, WingWrist, .3f, art.horn); if (radiant) LightWingSpar(shell, .33f, Vector3.zero, elbow, WingWrist);
			for (int j = 0; j < WingTips.Length - 1; j++) {
				// Each finger bends at a knuckle 61% of the way from wrist to tip, raised by 0.38.
				Vector3 tip = WingTips[j], knuckle = Vector3.Lerp(WingWrist, tip, .61f) + Vector3.up * .38f;
				Bone(shell, "Wing finger", WingWrist, knuckle, .19f - j * .016f, art.horn); Bone(shell, "Wing fingertip", knuckle, tip, .11f - j * .012f, art.horn);
				if (radiant) LightWingSpar(shell, .25f - j * .022f, WingWrist, knuckle, tip);
			}
		}
		/// <summary>
		/// A three-point glowing strand lifted slightly above the bone it follows, so it is not
		/// hidden inside the bone mesh.
		/// </summary>
		void LightWingSpar(Transform shell, float width, Vector3 start, Vector3 middle, Vector3 tip) { var strand = DALVEVIKRadiance.Strip(shell, "Radiant wing vein", 3, false); if (chasing) strand.sharedMaterial = DALVEVIKTwinDragonSky.AboveStorm(strand.sharedMaterial); DALVEVIKRadiance.Paint(strand, DALVEVIKRadiance.Amber, .85f, width); strand.SetPositions(new[] { start + Vector3.up * .22f, middle + Vector3.up * .16f, tip }); }
		/// <summary>
		/// The unit ellipsoid is centred on the segment, stretched to its length plus one radius so
		/// joints overlap, and turned to point along it.
		/// </summary>
		static void Bone(Transform wing, string name, Vector3 start, Vector3 end, float radius, Material material) { Part(wing, name, ellipsoid, material, (start + end) * .5f, new Vector3(radius * 2, radius * 2, (end - start).magnitude + radius)).transform.localRotation = RoR2.Util.QuaternionSafeLookRotation(end - start, Vector3.up); }
		/// <summary>
		/// Five panels, one between each pair of neighbouring fingertips, each a 12 × 10 vertex
		/// grid. across runs from the inner edge (0) to the outer edge (1).
		/// </summary>
		static Mesh SculptMembrane() {
			var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
			for (int finger = 0; finger < WingTips.Length - 1; finger++) {
				int start = vertices.Count;
				for (int row = 0; row <= 11; row++) for (int column = 0; column <= 9; column++) {
					// The outer edge bows outward in z, most at the middle of each panel.
					float along = column / 9f, across = row / 11f, billow = Mathf.Sin(along * Mathf.PI); Vector3 outer = Vector3.Lerp(WingTips[finger], WingTips[finger + 1], along); outer.z += billow * 1.55f;
					// The inner edge starts at the wrist. From panel 2 onward it slides toward the
					// shoulder at the origin, reaching it at the last tip, so the rear panels meet
					// the body.
					float centreGap = Mathf.InverseLerp(2f, 5f, finger + along);
					// The arch in y is largest across the middle of the panel and reduced where
					// the outer edge billows.
					Vector3 innerEdge = Vector3.Lerp(Vector3.Lerp(WingWrist, Vector3.zero, centreGap), outer, across); innerEdge.y += Mathf.Sin(across * Mathf.PI) * (.62f - billow * .54f); vertices.Add(innerEdge);
					uv.Add(new Vector2((finger + along) / (WingTips.Length - 1f), across));
					// Each grid cell adds two triangles; row stride is 10 because each row has
					// columns 0–9.
					if (row != 11 && column != 9) { int a = start + row * 10 + column; triangles.AddRange(new[] { a, a + 10, a + 1, a + 1, a + 10, a + 11 }); }
				}
			}
			// The duplicate back copy mirrors ForgeWing: points are copied and the reversed index
			// list, offset by the front count, gives opposite winding.
			int front = vertices.Count; vertices.AddRange(vertices.ToArray()); uv.AddRange(uv.ToArray()); for (int i = triangles.Count - 1; i >= 0; i--) triangles.Add(triangles[i] + front);
			Mesh target = new Mesh { name = "Cambered pursuit dragon wings" }; target.SetVertices(vertices); target.SetUVs(0, uv); target.SetTriangles(triangles, 0); target.RecalculateNormals(); return target;
		}
		static Mesh SculptHorn() {
			Vector3[] vertices = new Vector3[10 * 10]; Vector2[] uv = new Vector2[vertices.Length]; var triangles = new List<int>();
			// Ten rings of ten points rise 1.14 and taper from a radius of 0.34 to almost 0,
			// curling back by up to 0.64 in −z at the tip. The tip and base are left open.
			for (int ring = 0; ring <= 9; ring++) for (int side = 0; side < 10; side++) { float along = ring / 9f, angle = side * Mathf.PI * 2 / 10, width = Mathf.Lerp(.34f, .012f, along * Mathf.Sqrt(along)); int i = ring * 10 + side; vertices[i] = new Vector3(Mathf.Cos(angle) * width, along * 1.14f, Mathf.Sin(angle) * width - along * along * .64f); uv[i] = new Vector2(side / 10f, along); if (ring != 9) { int next = ring * 10 + (side + 1) % 10; triangles.AddRange(new[] { i, i + 10, next, next, i + 10, next + 10 }); } }
			Mesh target = new Mesh { name = "Tapered curved horn", vertices = vertices, uv = uv, triangles = triangles.ToArray() }; target.RecalculateNormals(); return target;
		}
		/// <summary>
		/// Eleven forks spread around the ring about 137.5° apart. Each fork's length (49–100% of
		/// the current ring size) and tip height come from index-seeded jitter, while frame, which
		/// steps 18 times a second, changes the seed passed to Draw. Lengths cap the fork width at
		/// 5.5.
		/// </summary>
		void DrawImpactBranches(float elapsed, float spread) { int frame = Mathf.FloorToInt(elapsed * 18f); float flicker = DALVEVIKLightning.Restrike(elapsed * .72f); for (int i = 0; i < groundForks.Length; i++) { float angle = i * 2.399963f, length = spread * Mathf.Lerp(.49f, 1, DALVEVIKLightning.Jitter(i * 37 + 48)); Vector3 dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)), tip = dir * length + Vector3.up * Mathf.Lerp(.7f, 4.9f, DALVEVIKLightning.Jitter(i * 19)); groundForks[i].Draw(dir * 3f + Vector3.up * 2.8f, tip, Mathf.Min(5.5f, length * .12f), .18f, flicker, i * 97 + frame * 31); } }
		/// <summary>
		/// A material set for one pursuit palette; PreparePursuitArt fills one each for fire, storm
		/// and gold.
		/// </summary>
		sealed class PursuitArt { internal Material scales, belly, horn, membrane; }
	}
}
