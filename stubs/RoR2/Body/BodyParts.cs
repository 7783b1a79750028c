// Stand-in for RoR2's body parts (input bank, direction, motor, model, skins, teleport): not the real RoR2.
using System;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
        }

        /// The host sets down; wasDown follows it at the end of each step, so justPressed lasts one step.
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector { get; set; }
        private Vector3 aim;
        public Vector3 aimDirection { get => aim.sqrMagnitude > 0f ? aim : transform.forward; set => aim = value.normalized; }
        public Vector3 aimOrigin { get { var body = GetComponent<CharacterBody>(); return body ? body.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        private void LateUpdate()
        {
            skill1.wasDown = skill1.down; skill2.wasDown = skill2.down; skill3.wasDown = skill3.down; skill4.wasDown = skill4.down;
            jump.wasDown = jump.down; sprint.wasDown = sprint.down;
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        /// The transform that turns (the model base in the game); this object's own when unset.
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public Vector3 moveVector;
        private Transform Target => targetTransform ? targetTransform : transform;

        public Vector3 forward
        {
            get => Target.forward;
            set { var flat = Vector3.ProjectOnPlane(value, Vector3.up); if (flat.sqrMagnitude > 1e-6f) Target.rotation = Quaternion.LookRotation(flat, Vector3.up); }
        }

        private void FixedUpdate()
        {
            var want = Vector3.ProjectOnPlane(moveVector, Vector3.up);
            if (want.sqrMagnitude < 1e-4f) return;
            float current = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, target = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            float delta = Mathf.Repeat(target - current + 180f, 360f) - 180f, step = turnSpeed * Time.fixedDeltaTime;
            float yaw = (current + Mathf.Clamp(delta, -step, step)) * Mathf.Deg2Rad;
            forward = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }
    }

    public partial struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() => antiGravityNeutralizerCount > 0
            || environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0;
    }

    /// Moves the body by velocity and rootMotion each FixedUpdate: walking toward moveDirection,
    /// gravity when airborne, and grounding by a short ray down against world colliders.
    public partial class CharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// Gravity is a fixed 30 units per second squared in this stub, while the game's
        /// CharacterMotor takes it from Physics.gravity.
        /// </summary>
        private const float Gravity = 30f, GroundSnap = 0.3f;
        public Vector3 velocity, rootMotion, moveDirection;
        public bool disableAirControlUntilCollision;
        public float airControl = 0.25f;
        public CharacterGravityParameters gravityParameters { get; set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public bool isFlying => !useGravity;
        public bool isGrounded { get; private set; }

        private KinematicCharacterMotor motor;
        public KinematicCharacterMotor Motor => motor ? motor
            : motor = GetComponent<KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterMotor>();

        private CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        public float capsuleRadius => Capsule ? Capsule.radius : 0.5f;
        public float capsuleHeight => Capsule ? Capsule.height : 1.82f;
        public float capsuleYOffset => Capsule ? Capsule.center.y : 0f;

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            float accel = (body ? body.acceleration : 80f) * (isGrounded || isFlying ? 1f : airControl) * dt;
            Vector3 target = moveDirection * (body ? body.moveSpeed : 7f);
            if (isFlying) velocity = Vector3.MoveTowards(velocity, target, accel);
            else if (isGrounded || !disableAirControlUntilCollision)
            {
                var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), accel);
                velocity.x = flat.x; velocity.z = flat.z;
            }
            if (!isGrounded && useGravity) velocity.y -= Gravity * dt;

            var km = Motor;
            km.mustUngroundTime = Mathf.Max(0f, km.mustUngroundTime - dt);
            Vector3 from = transform.position, to = from + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            float foot = capsuleHeight * 0.5f - capsuleYOffset;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (!km.MustUnground() && velocity.y <= 0.01f)
            {
                // Cast from the top of the capsule, so a body sunk into the ground is lifted out of it.
                var origin = new Vector3(to.x, Mathf.Max(from.y, to.y) + capsuleHeight * 0.5f, to.z);
                float reach = origin.y - to.y + foot + (wasGrounded ? GroundSnap : 0.02f);
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    to.y = hit.point.y + foot;
                    if (velocity.y < 0f) velocity.y = 0f;
                    isGrounded = true;
                    disableAirControlUntilCollision = false;
                }
            }
            // The body is placed at the target with no capsule sweep, so it passes through walls
            // and ceilings; only the downward ray touches colliders. The game's kinematic motor
            // resolves collisions on all sides.
            transform.position = to;
        }
    }

    public static partial class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 position)
        {
            if (!body) return;
            if (body.characterMotor) body.characterMotor.Motor.SetPosition(position);
            else body.transform.position = position;
        }
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public int invisibilityCount;

        private void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex { get; private set; } = -1;

        /// The loadout's skin put onto this model.
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
