// Stand-in for Unity's base object, scriptable objects, time, input and attributes: not the real UnityEngine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        /// doomed: Destroy was asked (no more messages); teardown: being destroyed now; destroyed: compares equal to null.
        internal bool doomed, teardown, destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject?.objectName : objectName;
            set { if (this is Component c) c.gameObject.objectName = value; else objectName = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Engine.Doom(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Doom(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Instantiate(original, null, true, position, rotation);

        /// Live scene objects only: not prefabs, not inactive or destroyed ones.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.gameObjects)
            {
                if (go.destroyed || !go.activeInHierarchy || go.isPrefab) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        /// A copy of a non-scene object (asset): fresh identity, plain fields copied as by Unity serialization.
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            copy.doomed = copy.teardown = copy.destroyed = false;
            copy.objectName = objectName + "(Clone)";
            Engine.CopyFields(this, copy, new Dictionary<object, object>(Engine.RefEq.Instance));
            return copy;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(so, Engine.Msg.Awake);
            Engine.Send(so, Engine.Msg.OnEnable);
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    /// AddComponent adds the listed components first when the object lacks them.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(params Type[] types) { this.types = types; }
    }

    /// No bundle format is read here, so a bundle never loads and nothing comes out of one.
    public partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    /// Advanced only by Engine.Step.
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            time = fixedTime = 0f;
            deltaTime = fixedDeltaTime = unscaledDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    /// Keys are pressed by the host: GetKeyDown is true during the next Step only, GetKey until Release.
    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new(), pressed = new();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static void Press(KeyCode key) { held.Add(key); pressed.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        internal static void EndFrame() => pressed.Clear();
        internal static void Reset() { held.Clear(); pressed.Clear(); }
    }

    /// Unity's codes for the keys a player may bind: space, digits, letters, function keys and modifiers.
    public enum KeyCode
    {
        None = 0, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}
