// Stand-in for the game's stock assets (Addressables, LegacyResourcesAPI): not the real Addressables or RoR2 content.
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; }
        public AsyncOperationHandle(TObject result) { Result = result; }
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference { }
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object { }

    public static partial class Addressables
    {
        /// <summary>
        /// Resolves at once from StockAssets, so the handle is complete as soon as it is made. An
        /// address StockAssets doesn't know gives a handle with a default result and no error.
        /// Addressables instead reports a failed operation for an unknown key.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new AsyncOperationHandle<T>(StockAssets.Find(key) is T asset ? asset : default);
    }
}

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => StockAssets.Load<T>(path);
    }

    /// Removes its object after duration seconds (stock effects clean themselves up).
    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 2f;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    /// The game's assets the project loads, each built once on first request as an inert prefab carrying
    /// what the project reads from it. Unknown addresses answer null.
    public static partial class StockAssets
    {
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Func<Object>> builders = new Dictionary<string, Func<Object>>
        {
            ["RoR2/Base/Bandit2/Bandit2ShivProjectile.prefab"] = BuildShiv,
            ["RoR2/Base/Loader/LoaderGroundSlam.prefab"] = () => BuildEffect("LoaderGroundSlam"),
            ["RoR2/Base/MagmaWorm/MagmaWormImpactExplosion.prefab"] = () => BuildEffect("MagmaWormImpactExplosion"),
            ["RoR2/Base/Merc/MercSwordSlash.prefab"] = () => BuildEffect("MercSwordSlash"),
            ["RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab"] = () => BuildEffect("OmniImpactVFXSlashMerc"),
            ["RoR2/Base/Merc/nseMercSwordImpact.asset"] = () =>
            {
                var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                sound.name = "nseMercSwordImpact";
                sound.eventName = "Play_merc_sword_impact";
                return sound;
            },
            ["RoR2/Base/Common/VFX/matFireStaticLarge.mat"] = () => new Material(Shader.Find("Standard")) { name = "matFireStaticLarge" },
            ["BuffDefs/HiddenInvincibility"] = () => RoR2Content.Buffs.HiddenInvincibility,
            ["RoR2/Base/Commando/CommandoBody.prefab"] = BuildCommandoBody,
            ["Prefabs/CharacterBodies/CommandoBody"] = () => Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"),
            ["RoR2/Base/Commando/CommandoDisplay.prefab"] = BuildCommandoDisplay,
        };

        public static T Load<T>(object key) where T : class => Find(key) as T;

        public static Object Find(object key)
        {
            if (!(key is string address) || !builders.TryGetValue(address, out var build)) return null;
            if (!cache.TryGetValue(address, out var asset) || !asset) cache[address] = asset = build();
            return asset;
        }

        /// Clones a scene-built object into an inert prefab and removes the scene original.
        private static GameObject Seal(GameObject built, string name)
        {
            var prefab = PrefabAPI.InstantiateClone(built, name, false);
            Object.DestroyImmediate(built);
            return prefab;
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static GameObject BuildEffect(string name)
        {
            var effect = new GameObject(name);
            effect.AddComponent<EffectComponent>();
            var vfx = effect.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            effect.AddComponent<DestroyOnTimer>();
            return Seal(effect, name);
        }

        private static GameObject BuildShiv()
        {
            var ghost = new GameObject("Bandit2ShivGhost");
            ghost.AddComponent<ProjectileGhostController>();
            var projectile = new GameObject("Bandit2ShivProjectile") { layer = LayerIndex.projectile.intVal };
            var controller = projectile.AddComponent<ProjectileController>();
            controller.ghostPrefab = Seal(ghost, "Bandit2ShivGhost");
            controller.procCoefficient = 1f;
            projectile.AddComponent<ProjectileDamage>();
            var simple = projectile.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 80f;
            simple.lifetime = 5f;
            projectile.AddComponent<Rigidbody>().useGravity = false;
            projectile.AddComponent<SphereCollider>().radius = 0.3f;
            projectile.AddComponent<ProjectileSingleTargetImpact>();
            return Seal(projectile, "Bandit2ShivProjectile");
        }

        private static Material Standard(string name) => new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };

        /// A Commando-like humanoid model: bones named like DALVEVIK's rig, a skinned body and a gun mesh.
        private static CharacterModel BuildModel(Transform parent)
        {
            var model = Child(parent, "mdlCommandoDualies", Vector3.zero);
            model.AddComponent<Animator>();
            var bones = new List<Transform>();
            Transform Bone(Transform under, string name, float x, float y, float z)
            {
                var bone = Child(under, name, new Vector3(x, y, z)).transform;
                bones.Add(bone);
                return bone;
            }
            var armature = Child(model.transform, "CommandoArmature", Vector3.zero).transform;
            var hips = Bone(armature, "Hips", 0f, 0.95f, 0f);
            var spine2 = Bone(Bone(Bone(hips, "Spine", 0f, 0.1f, 0f), "Spine1", 0f, 0.12f, 0f), "Spine2", 0f, 0.12f, 0f);
            Bone(Bone(spine2, "Neck", 0f, 0.16f, 0f), "Head", 0f, 0.1f, 0f);
            foreach (var (side, sign) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                var foot = Bone(Bone(Bone(hips, side + "UpLeg", sign * 0.1f, -0.05f, 0f), side + "Leg", 0f, -0.42f, 0f), side + "Foot", 0f, -0.42f, 0f);
                Bone(foot, side + "ToeBase", 0f, -0.06f, 0.12f);
                var arm = Bone(Bone(spine2, side + "Shoulder", sign * 0.06f, 0.1f, 0f), side + "Arm", sign * 0.12f, 0f, 0f);
                var hand = Bone(Bone(arm, side + "ForeArm", sign * 0.26f, 0f, 0f), side + "Hand", sign * 0.24f, 0f, 0f);
                Bone(hand, side + "HandMiddle1", sign * 0.08f, 0f, 0f);
            }
            var body = Child(model.transform, "CommandoMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            // The body mesh is a single triangle with no bone weights, far from the game's skinned
            // Commando mesh, so code that reads its shape or weights finds almost nothing.
            body.sharedMesh = new Mesh { name = "meshCommando", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            body.bones = bones.ToArray();
            body.rootBone = hips;
            body.sharedMaterial = Standard("matCommando");
            var gunObject = Child(bones.Find(b => b.name == "RightHand"), "GunMesh", Vector3.zero);
            gunObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "meshCommandoGun", vertices = new[] { Vector3.zero, Vector3.forward, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            var gun = gunObject.AddComponent<MeshRenderer>();
            gun.sharedMaterial = Standard("matCommandoGun");
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = body, defaultMaterial = body.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On },
                new CharacterModel.RendererInfo { renderer = gun, defaultMaterial = gun.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On },
            };
            return characterModel;
        }

        /// A complete player body, as the game's Commando: stats, health, team, four skill slots, input,
        /// motor, the Body and Weapon state machines, the model and a hurt box.
        private static GameObject BuildCommandoBody()
        {
            // Unlike the game's CommandoBody, this body gets no NetworkIdentity, and Seal clones
            // it without network registration.
            var root = new GameObject("CommandoBody");
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            body.bodyColor = new Color(0.93f, 0.76f, 0.27f);
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f;
            body.baseRegen = 1f; body.levelRegen = 0.2f;
            body.baseMoveSpeed = 7f; body.baseAcceleration = 80f; body.baseJumpPower = 15f; body.baseJumpCount = 1;
            body.baseDamage = 12f; body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1f; body.baseCrit = 1f; body.baseArmor = 0f;
            body.sprintingSpeedMultiplier = 1.45f;
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            root.AddComponent<HealthComponent>().body = body;
            root.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterMotor>();
            root.AddComponent<CameraTargetParams>();
            var skills = root.AddComponent<SkillLocator>();
            // Each slot gets a name but no skill family, so its Awake assigns no skill. In the
            // game, Commando's slots carry families with default skills.
            GenericSkill Slot(string name) { var skill = root.AddComponent<GenericSkill>(); skill.skillName = name; return skill; }
            skills.primary = Slot("FirePistol");
            skills.secondary = Slot("FireFMJ");
            skills.utility = Slot("Roll");
            skills.special = Slot("Barrage");
            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            var modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -0.91f, 0f));
            var model = BuildModel(modelBase.transform);
            model.body = body;
            var locator = root.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            root.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            var hurtBox = Child(model.transform, "HurtBox", new Vector3(0f, 0.91f, 0f));
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtBox.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = 0.5f;
            hurtCapsule.height = 1.82f;
            hurtBox.AddComponent<HurtBox>().healthComponent = root.GetComponent<HealthComponent>();
            return Seal(root, "CommandoBody");
        }

        private static GameObject BuildCommandoDisplay()
        {
            var root = new GameObject("CommandoDisplay");
            BuildModel(root.transform);
            return Seal(root, "CommandoDisplay");
        }
    }
}
