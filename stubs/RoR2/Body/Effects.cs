// Stand-in for RoR2's effects, camera, console variables and small utilities: not the real RoR2 (no rendering or audio).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public partial class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public bool genericBool;
        public uint genericUInt;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale, positionAtReferencedTransform, parentToReferencedTransform;
        public string soundName;
        /// Set by EffectManager right after the effect is instantiated, before its Start runs.
        [NonSerialized] public EffectData effectData;
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Always = 2 }
        public enum VFXIntensity { High = 2 }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public static partial class EffectManager
    {
        /// Instantiates the effect at data.origin/rotation and hands it a copy of the data (scaled when
        /// the prefab's EffectComponent asks for it).
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit flag is ignored here and the effect is only instantiated locally. In
            // RoR2, transmit set on the server sends the effect to clients.
            if (!effectPrefab || effectData == null) return;
            var go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var effect = go.GetComponent<EffectComponent>();
            if (!effect) return;
            effect.effectData = effectData.Clone();
            if (effect.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
        }
    }

    public partial struct Wave { public float amplitude, frequency, cycleOffset; }

    public partial class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;

        /// Only spawns the emitter (removed after its duration); nothing shakes here.
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var e = go.AddComponent<ShakeEmitter>();
            e.wave = wave; e.duration = duration; e.radius = radius; e.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            UnityEngine.Object.Destroy(go, duration);
            return e;
        }
    }

    public partial struct CameraState { public Vector3 position; public Quaternion rotation; public float fov; }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    /// Holds the camera state; an override provider, while set, supplies it each LateUpdate.
    public partial class CameraRigController : MonoBehaviour
    {
        private ICameraStateProvider overrideCam;
        public CameraState currentCameraState { get; private set; }

        /// <summary>
        /// lerpDuration is ignored here and the override takes over at once. RoR2 blends to the new
        /// camera over that duration.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f) => overrideCam = newOverrideCam;
        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) => overrideCam == cameraStateProvider;

        private void LateUpdate()
        {
            if (overrideCam is UnityEngine.Object o && !o) overrideCam = null;
            var state = new CameraState { position = transform.position, rotation = transform.rotation, fov = 60f };
            if (overrideCam == null) { currentCameraState = state; return; }
            overrideCam.GetCameraState(this, ref state);
            currentCameraState = state;
            transform.SetPositionAndRotation(state.position, state.rotation);
        }
    }

    public partial class CameraTargetParams : MonoBehaviour { public float fovOverride = -1f; }

    /// Holds the console variables; only the audio volumes exist here.
    public partial class Console : MonoBehaviour
    {
        private static Console current;
        public static Console instance => current ? current : current = new GameObject("Console").AddComponent<Console>();
        private Dictionary<string, ConVar.BaseConVar> vars;
        public ConVar.BaseConVar FindConVar(string name)
        {
            vars ??= new Dictionary<string, ConVar.BaseConVar>(StringComparer.OrdinalIgnoreCase)
            {
                ["volume_master"] = new ConVar.StringConVar("volume_master", "100"),
                ["volume_sfx"] = new ConVar.StringConVar("volume_sfx", "100"),
            };
            return name != null && vars.TryGetValue(name, out var v) ? v : null;
        }
    }

    public static partial class Util
    {
        /// <summary>
        /// Plays nothing and returns 0. RoR2 posts the sound event through Wwise and returns its
        /// playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => 0u;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
    }
}

namespace RoR2.ConVar
{
    public abstract partial class BaseConVar
    {
        public string name;
        protected BaseConVar(string name) { this.name = name; }
        public abstract string GetString();
    }

    public partial class StringConVar : BaseConVar
    {
        public string value;
        public StringConVar(string name, string value) : base(name) { this.value = value; }
        public override string GetString() => value;
    }
}

namespace RoR2.Orbs
{
    /// Present so that `using RoR2.Orbs;` in src resolves; orbs are not used.
    public partial class OrbManager : MonoBehaviour { }
}
