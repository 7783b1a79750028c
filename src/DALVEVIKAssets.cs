/*
 * Builds the survivor's shared effects, projectiles, materials and skill icons, and keeps them in
 * static fields for other classes to read. Each effect comes either from the optional asset bundle
 * or from a stock game asset loaded by address. Init stores the bundle, picks the hit sound, then
 * runs CreateEffects, CreateThrownSpear and the icon painters, so every field is only filled once
 * Init has run. LoadStock loads assets synchronously and logs a warning instead of throwing. Every
 * icon painter colours a 96×96 texture pixel by pixel from distances to strokes, rings and
 * gradients, then wraps it in a sprite pivoted at its centre.
 */
using KinematicCharacterController;
using ObbeZo.Survivors.DALVEVIK.Components;
using UnityEngine;
using RoR2;
using RoR2.Projectile;
using R2API;

namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKAssets
    {
        public static GameObject swordSwingEffect;
        public static GameObject swordHitImpactEffect;
        internal static GameObject spearSlamEffect, fireDomeEffect, fireDomeEruption;
        internal static Sprite fireDomeIcon;
        const string SpearSlamEffectSource = "RoR2/Base/Loader/LoaderGroundSlam.prefab";
        const string FireDomeEruptionSource = "RoR2/Base/MagmaWorm/MagmaWormImpactExplosion.prefab";
        internal static UnityEngine.Sprite thrownSpearIcon, spearComboIcon, longswordIcon, lightningIcon, lightIcon, ignitionIcon, blueFireballIcon, blazeKickIcon, blazeDashIcon, blazeDragonIcon;
        public static NetworkSoundEventDef swordHitSoundEvent;
        internal static GameObject thrownSpear, blueFireball, blazeDragonVisual;
        internal static Material blazeFlameMaterial;
        /// <summary>
        /// A null bundle is false under Unity's object bool operator, which switches every
        /// bundle-or-stock choice in this class to the stock asset.
        /// </summary>
        static AssetBundle _assetBundle;

        /// <summary>
        /// Reads _assetBundle, so the name is only settled after Init; before that it gives the
        /// stock Merc swing name.
        /// </summary>
        internal static string SpearSwingSound
            => _assetBundle ? "HenrySwordSwing" : "Play_merc_sword_swing";

        /// <summary>
        /// Order matters: the sound event and impact effect must exist before CreateThrownSpear
        /// copies them onto the spear, and the icons must exist before DALVEVIKBuffs.Init reads them.
        /// </summary>
        public static void Init(AssetBundle assetBundle)
        {
            _assetBundle = assetBundle;
            // With a bundle, a new sound event is created and registered; without one, the stock
            // Merc impact event is reused, and it may be null if the load fails.
            swordHitSoundEvent = _assetBundle
                ? Modules.Content.CreateAndAddNetworkSoundEventDef("HenrySwordHit")
                : LoadStock<NetworkSoundEventDef>("RoR2/Base/Merc/nseMercSwordImpact.asset");

            CreateEffects();
            CreateThrownSpear();
            thrownSpearIcon = CreateThrowIcon();
            spearComboIcon = CreateSpearComboIcon();
            // The same painter serves both icons: true draws a sword over a dimmed bolt, false
            // draws only the bright bolt.
            longswordIcon = CreateLightningIcon(true);
            lightningIcon = CreateLightningIcon(false);
            lightIcon = CreateLightIcon();
            // The argument picks the drawing in CreateBlazeIcon; 0 falls to the default flame, and
            // only 1 gets the blue palette.
            ignitionIcon = CreateBlazeIcon(0);
            blueFireballIcon = CreateBlazeIcon(1);
            blazeKickIcon = CreateBlazeIcon(2);
            blazeDashIcon = CreateBlazeIcon(3);
            blazeDragonIcon = CreateBlazeIcon(4);
        }

        /// <summary>
        /// The two bundle-dependent effects switch on _assetBundle, so Init must set it first; the
        /// other loads always use stock addresses and leave a field null if that address fails.
        /// </summary>
        static void CreateEffects()
        {
            swordSwingEffect = _assetBundle
                ? Modules.Asset.LoadEffect(_assetBundle, "HenrySwordSwingEffect", true)
                : LoadStock<GameObject>("RoR2/Base/Merc/MercSwordSlash.prefab");
            swordHitImpactEffect = _assetBundle
                ? Modules.Asset.LoadEffect(_assetBundle, "ImpactHenrySlash", "", false)
                : LoadStock<GameObject>("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab");
            spearSlamEffect = LoadStock<GameObject>(SpearSlamEffectSource);
            fireDomeEruption = LoadStock<GameObject>(FireDomeEruptionSource);
            fireDomeEffect = FireDomeVisual.CreatePrefab();
            fireDomeIcon = FireDomeVisual.CreateIcon();
            blazeFlameMaterial = LoadStock<Material>("RoR2/Base/Common/VFX/matFireStaticLarge.mat");
            DALVEVIKBlazeBurst.Register();
            DALVEVIKLightning.Register();
            DALVEVIKRadiance.Register();
            blazeDragonVisual = BlazeDragonVisual.CreatePrefab();
            DALVEVIKTwinDragonVisual.Register();
        }

        /// <summary>
        /// WaitForCompletion blocks until the Addressables load ends, so the asset can be used on
        /// the next line.
        /// </summary>
        internal static T LoadStock<T>(string address) where T : UnityEngine.Object
        {
            try
            {
                T asset = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
                // Unity's bool operator is false for null or destroyed objects; the warning is
                // logged but the value is still returned to the caller.
                if (!asset)
                    Log.Warning("DALVEVIK could not load " + address + ".");
                return asset;
            }
            catch (System.Exception exception)
            {
                Log.Warning("DALVEVIK could not load " + address + ": " + exception.Message);
                // T is constrained to a reference type, so default is null; CreateThrownSpear
                // checks for this, while most other callers store the result as it is.
                return default;
            }
        }

        /// <summary>
        /// Paints a tilted hammer in white-gold over a dark background that glows amber around the
        /// hammer head.
        /// </summary>
        static Sprite CreateLightIcon()
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "DALVEVIK Hammer of Light icon" };
            var pixels = new Color[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Maps the pixel grid to coordinates from -0.5 to just under 0.5, centred on
                    // the texture.
                    float nx = x / 96f - 0.5f, ny = y / 96f - 0.5f;
                    // Rotates by 30 degrees (0.866 and 0.5 are its cosine and sine): v runs along
                    // the handle and u across it.
                    float v = nx * 0.5f + ny * 0.866f, u = nx * 0.866f - ny * 0.5f;
                    // The handle is a thin bar, half-width 0.036, from v -0.33 to 0.19. The head
                    // is a box at v 0.22, 0.27 wide and 0.096 tall on each side of its centre, so
                    // it overlaps the handle's top.
                    bool hilt = Mathf.Abs(u) < 0.036f && v > -0.33f && v < 0.19f;
                    bool head = Mathf.Abs(u) < 0.27f && Mathf.Abs(v - 0.22f) < 0.096f;
                    // Glow falls off exponentially from the head centre; at distance 0.2 it is
                    // e^-1.3 ≈ 0.27, so the background moves about 0.15 of the way to amber.
                    float glow = Mathf.Exp(-6.5f * new Vector2(u, v - 0.22f).magnitude);
                    pixels[y * 96 + x] = hilt || head
                        ? DALVEVIKRadiance.WhiteGold
                        : Color.Lerp(new Color(0.11f, 0.07f, 0.028f, 1), DALVEVIKRadiance.Amber, 0.56f * glow);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        }

        static Sprite CreateLightningIcon(bool sword)
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = sword ? "DALVEVIK Longsword" : "DALVEVIK Lightning", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Bolt polyline in pixel offsets from the centre, zig-zagging from upper left to lower
            // right (texture y grows upward).
            var path = new[] { new Vector2(-21, 36), new Vector2(-8, 17), new Vector2(-15, 5), new Vector2(11, 11), new Vector2(1, -9), new Vector2(22, -33) };
            var pixels = new Color32[96 * 96];
            var bladeAxis = new Vector2(0.74f, 0.67f).normalized;
            var bladeSide = new Vector2(-bladeAxis.y, bladeAxis.x);
            var blue = new Color(0.30f, 0.71f, 1);
            var white = new Color(0.89f, 0.96f, 1);
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Subtracting 47.5 puts the origin between the two middle pixels so the
                    // drawing is symmetric.
                    var p = new Vector2(x - 47.5f, y - 47.5f);
                    // Starts above any distance that can matter, since glow is already zero beyond
                    // 7.5 pixels.
                    float distance = 100f;
                    for (int i = 1; i < path.Length; i++)
                    {
                        var segment = path[i] - path[i - 1];
                        // Projects the pixel onto the segment and clamps to its ends, giving the
                        // nearest point on that segment.
                        float t = Mathf.Clamp01(Vector2.Dot(p - path[i - 1], segment) / segment.sqrMagnitude);
                        distance = Mathf.Min(distance, (p - (path[i - 1] + segment * t)).magnitude);
                    }
                    // Glow fades linearly to zero at 7.5 pixels. The bolt core is fully lit within
                    // 1.6 pixels and gone at 2.6. At distance 2: glow 0.73, bolt 0.6.
                    float glow = Mathf.Clamp01(1 - distance / 7.5f);
                    float bolt = Mathf.Clamp01(2.6f - distance);
                    var color = Color.Lerp(new Color(0.03f, 0.062f, 0.12f), blue, glow * 0.65f);
                    if (sword)
                    {
                        float alongBlade = Vector2.Dot(p, bladeAxis), acrossBlade = Mathf.Abs(Vector2.Dot(p, bladeSide));
                        // Blade half-width stays 5.2 up to 25 along the axis, then tapers to 0.35
                        // at the tip at 37; outside -13..37 there is no blade.
                        float blade = alongBlade > -13 && alongBlade < 37 ? Mathf.Clamp01(Mathf.Lerp(5.2f, 0.35f, Mathf.InverseLerp(25, 37, alongBlade)) - acrossBlade) : 0;
                        // The cross-guard is a band about 2.6 pixels thick around -14 along the
                        // axis, reaching about 11 pixels to each side.
                        float guard = Mathf.Clamp01(2.6f - Mathf.Abs(alongBlade + 14)) * Mathf.Clamp01(11 - acrossBlade);
                        // Grip spans -35 to -15 along the axis and is drawn at 72% brightness.
                        float hilt = alongBlade < -15 && alongBlade > -35 ? 0.72f * Mathf.Clamp01(2.9f - acrossBlade) : 0;
                        color = Color.Lerp(color, blue, bolt * 0.68f);
                        color = Color.Lerp(color, white, Mathf.Max(blade, Mathf.Max(guard, hilt)));
                    }
                    else color = Color.Lerp(color, white, bolt);
                    pixels[y * 96 + x] = color;
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released, so the texture cannot be read or edited
            // after this call.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// If the template fails to load, this returns at once, leaving thrownSpear and
        /// blueFireball null and nothing registered.
        /// </summary>
        static void CreateThrownSpear()
        {
            // Branch from a lightweight projectile whose collider and
            // network identity already work, then replace only the visible
            // component with the spear visual.
            var template = LoadStock<GameObject>("RoR2/Base/Bandit2/Bandit2ShivProjectile.prefab");
            if (!template) return;
            thrownSpear = PrefabAPI.InstantiateClone(template, "DALVEVIKThrownSpear", true);
            // The fireball is built from the untouched template, so none of the spear's changes
            // below reach it.
            blueFireball = DALVEVIKBlueFireball.CreateProjectile(template);

            var controller = thrownSpear.GetComponent<ProjectileController>();
            var motion = thrownSpear.GetComponent<ProjectileSimple>();
            motion.desiredForwardSpeed = DALVEVIKStaticValues.spearThrowSpeed;
            // Lifetime is distance over speed, so the spear expires after travelling
            // spearThrowRange; for example, 60 units at 120 per second gives 0.5 seconds.
            motion.lifetime = DALVEVIKStaticValues.spearThrowRange / DALVEVIKStaticValues.spearThrowSpeed;
            // Turning off the velocity curve, oscillation and gravity keeps the flight straight
            // and at constant speed, so the lifetime sum above holds.
            motion.enableVelocityOverLifetime = false;
            motion.oscillate = false;
            var body = thrownSpear.GetComponent<Rigidbody>();
            if (body) body.useGravity = false;
            var collider = thrownSpear.GetComponent<SphereCollider>();
            // Only widens the hit sphere to at least 0.36; a larger template radius is kept.
            if (collider) collider.radius = Mathf.Max(collider.radius, 0.36f);
            controller.startSound = string.Empty;
            controller.procCoefficient = 1;
            var impact = thrownSpear.GetComponent<ProjectileSingleTargetImpact>();
            if (impact)
            {
                impact.impactEffect = swordHitImpactEffect;
                impact.enemyHitSound = swordHitSoundEvent;
                // The string is emptied so the hit sound comes only from the event assigned above.
                impact.enemyHitSoundString = string.Empty;
            }
            thrownSpear.AddComponent<ThrownSpearImpact>();

            // A temporary ghost assembled at runtime; it is cloned into the real prefab and then
            // destroyed.
            var ghostTemplate = new GameObject("Thrown spear template");
            ghostTemplate.AddComponent<ProjectileGhostController>();
            var visualRoot = new GameObject("Spear spin").transform;
            visualRoot.SetParent(ghostTemplate.transform, false);
            // If mounting the spear visual fails, the controller keeps the template's own ghost.
            if (DALVEVIKVisualAssets.MountThrownSpear(visualRoot))
            {
                ghostTemplate.AddComponent<ThrownSpearVisual>().spindle = visualRoot;
                controller.ghostPrefabAddress = null;
                // Passing false leaves the clone unregistered on the network, as ghosts are
                // visuals only.
                controller.ghostPrefab = PrefabAPI.InstantiateClone(ghostTemplate, "DALVEVIKThrownSpearGhost", false);
            }
            // Destroyed on both branches; only the clone made above outlives this method.
            GameObject.Destroy(ghostTemplate);

            Modules.Content.AddProjectilePrefab(thrownSpear);
        }

        static Sprite CreateThrowIcon()
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false)
            {
                name = "Spear Throw skill icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[96 * 96];
            var axis = new Vector2(0.82f, 0.57f).normalized;
            var side = new Vector2(-axis.y, axis.x);
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Centres on pixel 48 rather than 47.5, so this drawing sits half a pixel off
                    // the others.
                    var point = new Vector2(x - 48, y - 48);
                    float along = Vector2.Dot(point, axis), across = Vector2.Dot(point, side);
                    // Distance to an ellipse of radius 35, stretched by scaling x by 0.83 and y by
                    // 1.18.
                    float toroid = Mathf.Abs(new Vector2(point.x * 0.83f, point.y * 1.18f).magnitude - 35f);
                    // The ring lights only on one side of the spear: at across -8 the side factor
                    // is 1, and at 12 it is 0.
                    float sky = Mathf.Clamp01(1f - toroid * 0.45f) * Mathf.Clamp01((-across + 12f) * 0.05f);
                    var color = Color.Lerp(new Color(0.041f, 0.072f, 0.105f, 1), new Color(0.30f, 0.62f, 0.78f), sky * 0.8f);
                    // The shaft runs from -39 to 22 along the axis, with a half-width of about
                    // 2.75 pixels, and is drawn at 80% strength below.
                    float shaft = along > -39f && along < 22f ? Mathf.Clamp01(2.75f - Mathf.Abs(across)) : 0;
                    float bladeWidth = Mathf.Lerp(10f, 0f, Mathf.InverseLerp(15f, 42f, along));
                    // The blade narrows from width 10 at 15 along the axis to a point at 42. Its
                    // centre is shifted by a quarter of its width, making the head lopsided.
                    float blade = along >= 15f && along <= 42f ? Mathf.Clamp01(bladeWidth - Mathf.Abs(across - bladeWidth * 0.26f)) : 0;
                    pixels[y * 96 + x] = Color.Lerp(color, new Color(0.84f, 0.92f, 0.99f, 1), Mathf.Max(shaft * 0.8f, blade));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        }

        static Sprite CreateSpearComboIcon()
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "DALVEVIK Spear Combo", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Scales so that ±1 lies 43 pixels from the centre.
                    var normalized = new Vector2((x - 48) / 43f, (y - 48) / 43f);
                    float ring = Mathf.Abs(normalized.magnitude - 0.75f);
                    // A ring at radius 0.75 and about 0.077 thick; SmoothStep lights its right
                    // side and leaves it dark left of x -0.5.
                    float aura = Mathf.Clamp01(1f - ring * 13) * Mathf.SmoothStep(0, 1, normalized.x + 0.5f);
                    float swivel = IconStroke(normalized, new Vector2(-0.68f, -0.72f), new Vector2(0.59f, 0.67f), 0.07f);
                    // The round head at the top of the diagonal stroke fades to zero at radius
                    // 1/7.
                    float head = Mathf.Clamp01(1f - Vector2.Distance(normalized, new Vector2(0.59f, 0.67f)) * 7);
                    var color = Color.Lerp(new Color(0.04f, 0.05f, 0.09f), new Color(0.32f, 0.15f, 0.26f), aura * 0.88f);
                    pixels[y * 96 + x] = Color.Lerp(color, new Color(0.92f, 0.88f, 0.99f), Mathf.Max(swivel, head));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        }

        static Sprite CreateBlazeIcon(int kind)
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = $"Ignition skill {kind}", filterMode = FilterMode.Bilinear };
            var pixels = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    var normalized = new Vector2((x - 47.5f) / 40f, (y - 47.5f) / 40f);
                    // Soft vignette: 0.31 at the centre, falling to zero once the squared radius
                    // reaches about 1.14.
                    float frame = Mathf.Clamp01(1f - normalized.sqrMagnitude * 0.88f) * 0.31f, strength;
                    switch (kind)
                    {
                        // A disc of radius about 0.43 with a tail stroke at 70% brightness,
                        // clamped so overlaps don't exceed 1.
                        case 1: strength = Mathf.Clamp01(Mathf.Max(1f - Vector2.Distance(normalized, new Vector2(0.32f, 0.29f)) * 2.34f,
                            0.70f * IconStroke(normalized, new Vector2(-0.78f, -0.54f), new Vector2(0.25f, 0.19f), 0.22f))); break;
                        case 2: strength = Mathf.Max(IconStroke(normalized, new Vector2(-0.43f, 0.61f), new Vector2(-0.19f, -0.28f), 0.13f),
                            IconStroke(normalized, new Vector2(0.43f, 0.61f), new Vector2(0.19f, -0.28f), 0.13f));
                            strength = Mathf.Max(strength, IconStroke(normalized, new Vector2(-0.67f, -0.46f), new Vector2(0.67f, -0.46f), 0.11f)); break;
                        case 3: strength = Mathf.Max(IconStroke(normalized, new Vector2(-0.78f, -0.18f), new Vector2(0.64f, 0.06f), 0.15f),
                            IconStroke(normalized, new Vector2(0.05f, 0.41f), new Vector2(0.68f, 0.07f), 0.12f));
                            strength = Mathf.Max(strength, IconStroke(normalized, new Vector2(0.68f, 0.07f), new Vector2(0.22f, -0.39f), 0.12f)); break;
                        case 4: strength = Mathf.Max(IconStroke(normalized, new Vector2(0f, -0.52f), new Vector2(0f, 0.35f), 0.16f),
                            IconStroke(normalized, new Vector2(-0.72f, 0.61f), new Vector2(-0.15f, 0.19f), 0.14f));
                            strength = Mathf.Max(strength, IconStroke(normalized, new Vector2(0.15f, 0.19f), new Vector2(0.72f, 0.61f), 0.14f));
                            strength = Mathf.Max(strength, IconStroke(normalized, new Vector2(-0.55f, -0.66f), new Vector2(0.55f, -0.66f), 0.10f)); break;
                        // Kind 0 and any value above 4 land here, drawing a flame with no extra
                        // strokes.
                        default:
                            // The flame narrows from 0.56 below y -0.5 to 0.14 above y 0.5, swayed
                            // sideways by a sine wave, and is cut off softly outside y
                            // -0.69..0.77.
                            float bladeWidth = 0.56f - 0.42f * Mathf.Clamp01(normalized.y + 0.5f);
                            float wave = 0.14f * Mathf.Sin(4.5f * normalized.y);
                            strength = Mathf.Clamp01((bladeWidth - Mathf.Abs(normalized.x - wave)) * 5.5f) *
                                Mathf.Clamp01((normalized.y + 0.69f) * 5f) * Mathf.Clamp01((0.77f - normalized.y) * 5f);
                            break;
                    }
                    // Perlin noise adds flicker to the fill; it is deterministic, so every call
                    // yields the same image.
                    float noise = Mathf.PerlinNoise(x * 0.11f, y * 0.092f);
                    if (kind == 1)
                    {
                        var aura = Color.Lerp(new Color(0.024f, 0.043f, 0.100f, 1), new Color(0.07f, 0.28f, 0.49f), frame);
                        pixels[y * 96 + x] = Color.Lerp(aura, Color.Lerp(new Color(0.10f, 0.49f, 1f), new Color(0.83f, 0.98f, 1f), strength * (0.72f + 0.27f * noise)), strength);
                    }
                    else
                    {
                        var aura = Color.Lerp(new Color(0.057f, 0.027f, 0.046f, 1), new Color(0.55f, 0.08f, 0.025f), frame);
                        pixels[y * 96 + x] = Color.Lerp(aura, Color.Lerp(new Color(0.97f, 0.26f, 0.055f), new Color(1f, 0.8f, 0.34f), strength * (0.55f + 0.38f * noise)), strength);
                    }
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Soft line mask: 1 well inside the segment's width, 0 beyond it, with an edge about 0.056
        /// wide. At width 0.13 and distance 0.1: (0.03 × 18) = 0.54, which SmoothStep turns into
        /// about 0.56.
        /// </summary>
        static float IconStroke(Vector2 point, Vector2 start, Vector2 end, float width)
        {
            var segment = end - start;
            var nearest = start + segment * Mathf.Clamp01(Vector2.Dot(point - start, segment) / segment.sqrMagnitude);
            return Mathf.SmoothStep(0, 1, Mathf.Clamp01((width - Vector2.Distance(point, nearest)) * 18f));
        }
    }
}
