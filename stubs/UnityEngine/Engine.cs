// Stand-in for Unity's player loop, message dispatch, destruction and object copying: not the real UnityEngine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// The host drives the game with Step; Reset clears the scene between tests.
    public static partial class Engine
    {
        internal static readonly List<GameObject> gameObjects = new();
        internal static readonly List<Collider> colliders = new();
        /// Components with at least one message method, in creation order.
        static readonly List<Component> receivers = new();
        static readonly List<(Object target, float due)> doomed = new();
        /// Exceptions thrown by messages: logged and swallowed, as Unity does.
        public static readonly List<Exception> exceptions = new();

        /// One frame: time advances by dt * timeScale; pending Starts, FixedUpdate (skipped while paused), Update, LateUpdate; then due Destroys.
        public static void Step(float dt)
        {
            Flush();
            // No cap applies here, so a long dt passes through whole, whereas Unity limits
            // Time.deltaTime to Time.maximumDeltaTime.
            float scaled = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            // fixedDeltaTime is overwritten every frame with the scaled frame delta here, while in
            // Unity it is a fixed setting that the game chooses.
            Time.deltaTime = Time.fixedDeltaTime = scaled;
            Time.time += scaled;
            Time.fixedTime += scaled;
            Time.frameCount++;
            // FixedUpdate runs at most once per Step here, with that frame's scaled delta; Unity
            // runs it zero or more times per frame, once per fixedDeltaTime of elapsed time.
            if (scaled > 0f) Run(Msg.FixedUpdate);
            Run(Msg.Update);
            Run(Msg.LateUpdate);
            Flush();
            Input.EndFrame();
        }

        /// Destroys every scene object now (prefabs stay) and resets Time and Input.
        public static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (go.transform.parentTransform is null && !go.inert && !go.destroyed) DestroyNow(go);
            doomed.Clear();
            Prune();
            Time.Reset();
            Input.Reset();
            exceptions.Clear();
        }

        static bool Live(Component c) => c.on && !c.destroyed && !c.doomed && !c.gameObject.doomed;

        static void Run(Msg message)
        {
            for (int i = 0; i < receivers.Count; i++)
            {
                Component c = receivers[i];
                if (!c.started && Live(c)) { c.started = true; Send(c, Msg.Start); }
            }
            for (int i = 0; i < receivers.Count; i++) if (receivers[i].started && Live(receivers[i])) Send(receivers[i], message);
        }

        // ---- messages ----
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly string[] names = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> messages = new();

        /// The most derived parameterless instance method of that name, public or not.
        static MethodInfo[] Messages(Type type)
        {
            if (messages.TryGetValue(type, out var table)) return table;
            table = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && table[i] == null; t = t.BaseType)
                    table[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[type] = table;
        }

        internal static void Send(Object target, Msg message)
        {
            MethodInfo method = Messages(target.GetType())[(int)message];
            if (method == null) return;
            // A Start declared as IEnumerator only hands back its iterator here, so none of its
            // body runs; Unity runs such a Start as a coroutine.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                exceptions.Add(e.InnerException);
                Console.Error.WriteLine($"{message} of {target}: {e.InnerException}");
            }
        }

        // ---- life cycle ----
        internal static Component Attach(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = go;
            go.components.Add(c);
            if (Messages(type).Any(m => m != null)) receivers.Add(c);
            if (c is Collider collider) colliders.Add(collider);
            return c;
        }

        /// Brings the component to its due state: Awake once when it first lives in the scene, then OnEnable/OnDisable on change.
        internal static void Sync(Component c)
        {
            GameObject go = c.gameObject;
            bool Lives() => !c.destroyed && !c.teardown && !go.teardown && go.activeInHierarchy && !go.isPrefab;
            if (!c.awoken && Lives()) { c.awoken = true; Send(c, Msg.Awake); }
            bool on = c.awoken && Lives() && (c is not Behaviour b || b.enabledValue);
            if (on == c.on) return;
            c.on = on;
            Send(c, on ? Msg.OnEnable : Msg.OnDisable);
        }

        internal static void Sync(GameObject root)
        {
            foreach (GameObject go in Subtree(root))
                foreach (Component c in go.components.ToArray()) Sync(c);
        }

        static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Add(Transform t) { list.Add(t.gameObject); foreach (Transform child in t.children) Add(child); }
            Add(root.transform);
            return list;
        }

        internal static void Doom(Object target, float delay)
        {
            if (!target) return;
            doomed.Add((target, Time.time + delay));
            if (delay > 0f) return;
            target.doomed = true;
            if (target is GameObject go) foreach (GameObject g in Subtree(go)) g.doomed = true;
        }

        static void Flush()
        {
            for (int i = 0; i < doomed.Count; i++)
            {
                if (doomed[i].due > Time.time) continue;
                Object target = doomed[i].target;
                doomed.RemoveAt(i);
                DestroyNow(target);
                i = -1;
            }
            Prune();
        }

        static void Prune()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            receivers.RemoveAll(c => c.destroyed);
            colliders.RemoveAll(c => c.destroyed);
        }

        /// OnDisable then OnDestroy; a GameObject takes its children and components with it.
        internal static void DestroyNow(Object target)
        {
            if (target is null || target.destroyed || target.teardown) return;
            if (target is GameObject root)
            {
                List<GameObject> all = Subtree(root);
                foreach (GameObject go in all) go.teardown = true;
                var parts = all.SelectMany(go => go.components).ToArray();
                foreach (Component c in parts) Sync(c);
                foreach (Component c in parts) if (c.awoken) Send(c, Msg.OnDestroy);
                foreach (Component c in parts) c.destroyed = true;
                foreach (GameObject go in all) go.destroyed = true;
                root.transform.Link(null);
            }
            else if (target is Component c)
            {
                // Destroying a Transform is silently ignored here; Unity refuses it as well but
                // logs an error.
                if (c is Transform) return;
                c.teardown = true;
                Sync(c);
                if (c.awoken) Send(c, Msg.OnDestroy);
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else target.destroyed = true;
        }

        // ---- copying ----
        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null) return original.CloneAsset();
            var map = Copy(source);
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            t.Link(parent);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation);
            else if (worldSpace) t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            root.inert = false;
            Sync(root);
            return (Object)map[original];
        }

        /// An inert copy (a prefab): no messages until Object.Instantiate copies it into the scene.
        internal static GameObject CloneInert(GameObject original, string name)
        {
            var map = Copy(original);
            var root = (GameObject)map[original];
            root.name = name;
            root.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            return root;
        }

        /// Builds the copy of the hierarchy as a detached inert root, then copies fields with references remapped.
        static Dictionary<object, object> Copy(GameObject source)
        {
            var map = new Dictionary<object, object>(RefEq.Instance);
            var pairs = new List<Component>();
            Build(source, null, map, pairs);
            foreach (Component from in pairs)
            {
                var to = (Component)map[from];
                if (from is Transform ft)
                {
                    var tt = (Transform)to;
                    tt.localPositionValue = ft.localPositionValue;
                    tt.localRotationValue = ft.localRotationValue;
                    tt.localScaleValue = ft.localScaleValue;
                }
                if (from is Behaviour fb) ((Behaviour)to).enabledValue = fb.enabledValue;
                CopyFields(from, to, map);
            }
            return map;
        }

        static void Build(GameObject source, Transform parent, Dictionary<object, object> map, List<Component> pairs)
        {
            var go = new GameObject(source.name, source.transform.GetType(), parent is null) { layer = source.layer, active = source.active };
            go.transform.Link(parent);
            map[source] = go;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                map[c] = c is Transform ? go.transform : Attach(go, c.GetType());
                pairs.Add(c);
            }
            foreach (Transform child in source.transform.children) Build(child.gameObject, go.transform, map, pairs);
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Plan(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        /// Objects inside the copied hierarchy map to their copies, others (assets) stay; arrays, lists and
        /// [Serializable] classes are copied deeply; Unity's own plain classes (curves, gradients) are shared.
        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    Type element = array.GetType().GetElementType();
                    if (Plain(element)) return array.Clone();
                    Array copy = Array.CreateInstance(element, array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when IsList(value.GetType()):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (Plain(type)) return value;
            if (type.IsValueType) { CopyFields(value, value, map); return value; }
            if (!type.IsSerializable) return value;
            // A [Serializable] instance reached through two fields gets one shared copy here,
            // whereas Unity's serializer, without [SerializeReference], gives each field its own
            // separate copy.
            if (map.TryGetValue(value, out object done)) return done;
            object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is { } ctor
                ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(type);
            map[value] = instance;
            CopyFields(value, instance, map);
            return instance;
        }

        static readonly Dictionary<Type, FieldInfo[]> plans = new();
        static readonly Dictionary<Type, bool> plain = new();
        static readonly Assembly standIn = typeof(Object).Assembly;

        /// The fields Unity would serialize: public or [SerializeField], not readonly; the stand-in's own types
        /// (native state in Unity) keep all their fields. Never static, [NonSerialized] or of an unserializable type.
        static FieldInfo[] Plan(Type type)
        {
            if (plans.TryGetValue(type, out var plan)) return plan;
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && Serializable(f.FieldType)
                        && (t.Assembly == standIn || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))))
                        fields.Add(f);
            return plans[type] = fields.ToArray();
        }

        static bool IsEngineBase(Type t) => t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(GameObject)
            || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t))
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                return (!t.IsArray || t.GetArrayRank() == 1) && !element.IsArray && !IsList(element) && Serializable(element);
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.Assembly == typeof(object).Assembly) return false;
            if (t.Assembly == standIn) return t.IsValueType || t.IsSerializable || (t.Namespace ?? "").StartsWith("UnityEngine");
            return t.IsSerializable;
        }

        /// No references inside: a bitwise copy is a full copy.
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (plain.TryGetValue(t, out bool result)) return result;
            plain[t] = false;
            result = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
            return plain[t] = result;
        }

        internal sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
