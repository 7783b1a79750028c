// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: not the real UnityEngine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        /// The shaders the project asks for: name, default render queue, declared properties.
        private static readonly (string name, int queue, string properties)[] builtIn =
        {
            ("Standard", 2000, "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap"),
            ("Hopoo Games/Deferred/Standard", 2000, "_Color _MainTex _NormalStrength _NormalTex _Smoothness _EmColor _EmTex _Cull"),
            ("Hopoo Games/FX/Cloud Remap", 3000, "_TintColor _MainTex _RemapTex _InvFade _Boost _AlphaBoost"),
            ("Legacy Shaders/Particles/Additive", 3000, "_TintColor _MainTex _InvFade"),
            ("Sprites/Default", 3000, "_MainTex _Color"),
            ("Unlit/Transparent", 3000, "_MainTex"),
            ("Unlit/Texture", 2000, "_MainTex"),
        };
        private HashSet<string> properties;
        private Shader() { }

        public int renderQueue { get; private set; }
        /// <summary>
        /// This is always true here, while Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        internal bool Declares(string property) => properties.Contains(property);

        /// Real null for unknown names, so `Find(a) ?? Find(b)` chains work.
        public static Shader Find(string name)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(name, out Shader shader)) return shader;
                // Only the names in builtIn are found. Unity finds any shader included in the
                // build, so other names give null here where Unity would resolve them.
                foreach (var entry in builtIn)
                    if (entry.name == name)
                        return loaded[name] = new Shader { name = name, renderQueue = entry.queue, properties = new HashSet<string>(entry.properties.Split(' ')) };
                return null;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<int, object> values;
        private readonly HashSet<string> keywords;
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader; values = new Dictionary<int, object>(); keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            values = new Dictionary<int, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        /// -1 (the default) follows the shader's queue, as in Unity.
        public int renderQueue { get => queue >= 0 ? queue : shader.renderQueue; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public bool HasProperty(string name) => shader.Declares(name);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST")] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST", new Vector2(1f, 1f));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        private T Get<T>(string name, T fallback) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is T t ? t : fallback;
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) => CopyFrom(source);
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null) foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }

        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }
}
