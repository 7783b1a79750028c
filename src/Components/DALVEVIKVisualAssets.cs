/*
 * Loads a custom skinned character body, a spear and an optional longsword and hammer from
 * gzip-compressed binary files and PNG textures, then puts them on a game CharacterModel in place
 * of its template renderers. Load has to run first. It stores one static instance, and while that
 * instance is null every static entry point does nothing, returns null or returns false. Each Rig
 * parses a bone hierarchy and a skinned mesh once, and Instantiate builds a new Transform
 * hierarchy from it for each model. ReplaceVisuals passes those bones, with spear, longsword and
 * hammer mount objects, to a pose driver. Caught IO, format and shader errors are logged, and the
 * model keeps its template appearance.
 */
using BepInEx.Logging;
using ObbeZo.Modules;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using static ObbeZo.Modules.Skins;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    internal sealed class DALVEVIKVisualAssets {
        /// <summary>
        /// The one loaded instance that every static accessor reads. It is null until Load
        /// succeeds, so each accessor uses ?. and Apply, CreateSuitSkin and MountThrownSpear return
        /// early.
        /// </summary>
        private static DALVEVIKVisualAssets assets;
        /// <summary>
        /// Local offset of the spear carry mount from the right-hand bone. It is read right after
        /// the model file header.
        /// </summary>
        private readonly Pose gripPose;
        private readonly Rig body, weapon;
        /// <summary>
        /// Bone indices resolved once at load time. They stay valid for every instantiated copy
        /// because Instantiate builds its bone array in the same order as the Rig's bones.
        /// </summary>
        private readonly int handIndex, pivotIndex, leadGripIndex, supportGripIndex, bladeTipIndex;
        private readonly Material bodyMaterial, weaponMaterial;
        /// <summary>
        /// The longsword and hammer fields stay null unless their optional files load fully. They
        /// are not readonly because they are set after construction.
        /// </summary>
        private Rig longsword;
        private Material longswordMaterial;
        private Rig hammer;
        private Material hammerMaterial;
        private Sprite portraitIcon;
        internal Texture2D Portrait { get; }
        internal static Texture2D CharacterPortrait => assets?.Portrait;
        internal static Sprite PortraitIcon => assets?.portraitIcon;
        internal static bool HasHammer => assets?.hammer != null;
        internal static bool HasLongsword => assets?.longsword != null;

        /// <summary>
        /// Materials are created before the model file is opened because the body Rig needs
        /// bodyMaterial to build its suit data. A missing or bad texture therefore aborts the whole
        /// load.
        /// </summary>
        private DALVEVIKVisualAssets(string directory) {
            bodyMaterial = CreateMaterial(directory, "Body", 0.32f, 0.37f);
            weaponMaterial = CreateMaterial(directory, "Weapon", 0.6f, 0.48f);
            using (FileStream file = File.OpenRead(Path.Combine(directory, "DALVEVIKModel.bin.gz"))) {
                using (GZipStream inflate = new GZipStream(file, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(inflate)) {
                    // Only a matching 4-byte format tag with version 1 is accepted. After that the
                    // reads follow the file layout: grip pose, body rig, weapon rig.
                    if (reader.ReadUInt32() != 0x4D475443u || reader.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported DALVEVIK model format.");
                    gripPose = ReadPose(reader);
                    // Only the body rig gets a material here, so only body.suit is built and
                    // weapon.suit stays null.
                    body = new Rig(reader, "DALVEVIK body", bodyMaterial);
                    weapon = new Rig(reader, "DALVEVIK weapon");
                }
            }
            handIndex = Array.FindIndex(body.bones, bone => bone.name == "RightHand");
            if (handIndex < 0) throw new InvalidDataException("DALVEVIK's right hand bone is missing.");
            pivotIndex = weapon.FindBone("DALVEVIK_SpearPivot");
            leadGripIndex = weapon.FindBone("DALVEVIK_SpearLeadGrip");
            supportGripIndex = weapon.FindBone("DALVEVIK_SpearSupportGrip");
            bladeTipIndex = weapon.FindBone("DALVEVIK_SpearBladeTip");
            // The portrait is optional. If it is absent, Portrait and portraitIcon stay null, and
            // CharacterPortrait and PortraitIcon return null.
            string portrait = Path.Combine(directory, "DALVEVIK_Portrait.png");
            if (File.Exists(portrait)) {
                Portrait = LoadTexture(portrait, false);
                // The sprite covers the whole texture and has a centered pivot.
                portraitIcon = Sprite.Create(Portrait, new Rect(0f, 0f, Portrait.width, Portrait.height), new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>
        /// The optional weapons load only after the main constructor succeeds. They catch their own
        /// errors, so a broken longsword or hammer file does not discard the body.
        /// </summary>
        internal static void Load(string pluginDirectory) {
            string directory = Path.Combine(pluginDirectory, "DALVEVIKAssets");
            try {
                assets = new DALVEVIKVisualAssets(directory);
                Log.Info($"DALVEVIK model loaded: {assets.body.bones.Length} body bones, {assets.weapon.bones.Length} weapon bones.");
                assets.LoadLongsword(directory);
                assets.LoadHammer(directory);
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is InvalidOperationException) {
                Log.Error("DALVEVIK model could not load: " + error.Message + ". Using the template appearance.");
            }
        }

        private void LoadLongsword(string directory) {
            string path = Path.Combine(directory, "DALVEVIKLongsword.bin.gz");
            // A missing file is skipped without a log entry.
            if (!File.Exists(path)) return;
            try {
                using (FileStream file = File.OpenRead(path))
                using (GZipStream inflate = new GZipStream(file, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(inflate)) {
                    if (reader.ReadUInt32() != 0x53475443u || reader.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported DALVEVIK longsword format.");
                    Rig sword = new Rig(reader, "DALVEVIK longsword");
                    // These calls only check that the three marker bones exist, and their results
                    // are discarded. A missing one throws into the catch below, and ReplaceVisuals
                    // looks the bones up again.
                    sword.FindBone("DALVEVIK_LongswordGrip");
                    sword.FindBone("DALVEVIK_LongswordGuard");
                    sword.FindBone("DALVEVIK_LongswordTip");
                    // Both fields are assigned only after parsing and texture loading succeed. A
                    // failure at any step leaves longsword null, so HasLongsword and
                    // ReplaceVisuals skip it.
                    longswordMaterial = CreateMaterial(directory, "Longsword", 0.74f, 0.61f);
                    longsword = sword;
                }
                Log.Info($"DALVEVIK longsword loaded: {longsword.bones.Length} bones including the hand mount and blade markers.");
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is InvalidOperationException) {
                Log.Error("DALVEVIK longsword could not load: " + error.Message);
            }
        }

        /// <summary>
        /// Works the same way as LoadLongsword, with its own format tag, three required mount bones
        /// and its own material values.
        /// </summary>
        private void LoadHammer(string directory) {
            string path = Path.Combine(directory, "DALVEVIKHammer.bin.gz");
            if (!File.Exists(path)) return;
            try {
                using (FileStream file = File.OpenRead(path))
                using (GZipStream inflate = new GZipStream(file, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(inflate)) {
                    if (reader.ReadUInt32() != 0x48475443u || reader.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported DALVEVIK hammer format.");
                    Rig model = new Rig(reader, "DALVEVIK light hammer");
                    model.FindBone("DALVEVIK_HammerGrip");
                    model.FindBone("DALVEVIK_HammerSupport");
                    model.FindBone("DALVEVIK_HammerHead");
                    hammerMaterial = CreateMaterial(directory, "Hammer", 0.72f, 0.58f);
                    hammer = model;
                }
                Log.Info("DALVEVIK light hammer loaded with separate grip, support, and head mounts.");
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is InvalidOperationException) {
                Log.Error("DALVEVIK light hammer could not load: " + error.Message);
            }
        }

        /// <summary>
        /// The display flag selects smaller scales, a small tilt of the spear mount, no hitbox and
        /// no longsword or hammer. A destroyed or null model is skipped through Unity's bool
        /// conversion.
        /// </summary>
        internal static void Apply(CharacterModel model, bool display = false) {
            if (assets != null && model) assets.ReplaceVisuals(model, display);
        }

        /// <summary>
        /// Depends on the renderer order that ReplaceVisuals sets (0 body, 1 spear, 2 suit), so it
        /// only works after Apply. It also rewrites the passed original skin so that skin restores
        /// the current body mesh and hides the suit.
        /// </summary>
        internal static SkinDef CreateSuitSkin(CharacterModel model, string name, string token, SkinDef original) {
            if (assets == null || !model || model.baseRendererInfos.Length < 3) return null;
            // The cast holds because ReplaceVisuals puts a SkinnedMeshRenderer at index 0.
            SkinnedMeshRenderer bodyRenderer = (SkinnedMeshRenderer)model.baseRendererInfos[0].renderer;
            GameObject clothes = model.baseRendererInfos[2].renderer.gameObject;
            DALVEVIKSuit suit = assets.body.suit;
            SkinDef formal = CreateSkinDef(name, token, suit.icon, model);
            ConfigureSkin(original, bodyRenderer, bodyRenderer.sharedMesh, clothes, false);
            ConfigureSkin(formal, bodyRenderer, suit.faceAndHands, clothes, true);
            return formal;
        }

        /// <summary>
        /// Replaces the skin's whole mesh-replacement and activation arrays rather than adding to
        /// them. The formal flag both shows the suit object and pairs it with the face-and-hands
        /// mesh.
        /// </summary>
        private static void ConfigureSkin(SkinDef skin, SkinnedMeshRenderer bodyRenderer, Mesh bodyMesh, GameObject clothes, bool formal) {
            skin.skinDefParams.meshReplacements = new[] {
                new SkinDefParams.MeshReplacement {
                    renderer = bodyRenderer,
                    mesh = bodyMesh
                }
            };
            skin.skinDefParams.gameObjectActivations = new[] {
                new SkinDefParams.GameObjectActivation {
                    gameObject = clothes,
                    shouldActivate = formal
                }
            };
        }

        /// <summary>
        /// Builds a separate spear copy under the given transform, for example a projectile.
        /// Returns false when nothing is loaded.
        /// </summary>
        internal static bool MountThrownSpear(Transform spindle) {
            if (assets == null) return false;
            Transform spear = CreateChild(spindle, "DALVEVIK spear in flight", Pose.identity);
            var spearRig = assets.weapon.Instantiate(spear, assets.weaponMaterial);
            const float flightScale = 2.409f;
            spear.localScale = Vector3.one * flightScale;
            // Align the spear's forward axis, then center its mesh bounds on the spindle.
            spear.localRotation = Quaternion.AngleAxis(90f, Vector3.right);
            Vector3 center = spearRig.renderer.sharedMesh.bounds.center;
            // The mesh-space bounds center is scaled, rotated into the spindle's frame and
            // negated. Example: a center at (0,0,0.5) becomes (0,0,1.2045) after scaling. The 90°
            // turn about X moves it to (0,-1.2045,0), so the local position is (0,1.2045,0).
            spear.localPosition = -(spear.localRotation * (center * flightScale));
            return true;
        }

        /// <summary>
        /// Template bones and renderers are captured before any new children are added. That keeps
        /// the new model out of the disable loop and the pose driver's template list. The scale
        /// multiplies the existing root scale, so a second call on the same model compounds it.
        /// </summary>
        private void ReplaceVisuals(CharacterModel model, bool display) {
            Transform root = model.transform;
            // For example, a root scale of 1 becomes 1.46 in play or 1.12 on the display model.
            float bodyScale = display ? 1.12f : 1.46f;
            float weaponScale = display ? 1.25f : 1.65f;
            root.localScale *= bodyScale;

            Transform[] templateBones = root.GetComponentsInChildren<Transform>(true);
            Renderer[] templateRenderers = root.GetComponentsInChildren<Renderer>(true);
            Transform modelHolder = CreateChild(root, "DALVEVIK model", Pose.identity);
            var bodyRig = body.Instantiate(modelHolder, bodyMaterial);
            // The mount is parented to the instantiated right-hand bone at gripPose, so it follows
            // the hand.
            Transform spearMount = CreateChild(bodyRig.bones[handIndex], "DALVEVIK spear carry grip", gripPose);
            if (display) spearMount.localRotation *= Quaternion.Euler(0f, 0f, -16f);

            // The spear holder is a sibling under modelHolder, not a child of the hand. It is
            // placed at the mount's world pose only once, here.
            Transform spearHolder = CreateChild(modelHolder, "DALVEVIK spear rig", Pose.identity);
            spearHolder.SetPositionAndRotation(spearMount.position, spearMount.rotation);
            // weaponScale is applied on top of the already scaled root, because the holder sits
            // under root.
            spearHolder.localScale = Vector3.one * weaponScale;
            var weaponRig = weapon.Instantiate(spearHolder, weaponMaterial);
            Transform hitBox = null;
            // The hitbox is created and registered on the root under DALVEVIKMotion.HitBoxGroup
            // only for the gameplay model.
            if (!display) {
                hitBox = CreateChild(root, "DALVEVIK spear hitbox", Pose.identity);
                Prefabs.SetupHitBoxGroup(root.gameObject, DALVEVIKMotion.HitBoxGroup, new[] { hitBox });
            }
            // Indexing weaponRig.bones with load-time indices works because Instantiate keeps the
            // bone order.
            DALVEVIKSpearRig spear = new DALVEVIKSpearRig(
                spearHolder, spearMount, weaponRig.bones[pivotIndex], weaponRig.bones[leadGripIndex],
                weaponRig.bones[supportGripIndex], weaponRig.bones[bladeTipIndex],
                weaponRig.renderer.sharedMesh.bounds, hitBox);
            DALVEVIKLongswordMount sword = null;
            SkinnedMeshRenderer swordRenderer = null;
            // The longsword and hammer are gameplay-only. Their holders start inactive, so they
            // stay hidden until something activates them.
            if (longsword != null && !display) {
                Transform swordHolder = CreateChild(modelHolder, "DALVEVIK longsword mount", Pose.identity);
                var swordRig = longsword.Instantiate(swordHolder, longswordMaterial);
                swordRenderer = swordRig.renderer;
                sword = new DALVEVIKLongswordMount(swordHolder, swordRig.bones[longsword.FindBone("DALVEVIK_LongswordGrip")],
                    swordRig.bones[longsword.FindBone("DALVEVIK_LongswordGuard")], swordRig.bones[longsword.FindBone("DALVEVIK_LongswordTip")]);
                swordHolder.gameObject.SetActive(false);
            }
            DALVEVIKHammerMount hammerMount = null;
            SkinnedMeshRenderer hammerRenderer = null;
            if (hammer != null && !display) {
                Transform hammerHolder = CreateChild(modelHolder, "DALVEVIK light hammer mount", Pose.identity);
                var hammerRig = hammer.Instantiate(hammerHolder, hammerMaterial);
                hammerRenderer = hammerRig.renderer;
                hammerMount = new DALVEVIKHammerMount(hammerHolder, hammerRig.bones[hammer.FindBone("DALVEVIK_HammerGrip")],
                    hammerRig.bones[hammer.FindBone("DALVEVIK_HammerSupport")], hammerRig.bones[hammer.FindBone("DALVEVIK_HammerHead")]);
                hammerHolder.gameObject.SetActive(false);
            }
            // The driver receives the template transforms captured before the new hierarchy was
            // added, plus the new bones. The number it returns is only logged.
            int bonesDriven = model.gameObject.AddComponent<DALVEVIKPoseDriver>().Configure(
                root, templateBones, bodyRig.bones, spear, sword, hammerMount);
            // The suit renderer shares the body renderer's bones and starts inactive. body.suit
            // exists because the body rig was built with a material.
            SkinnedMeshRenderer suitRenderer = body.CreateSuitRenderer(bodyRig.renderer);
            // Only mesh and skinned-mesh template renderers are hidden, and any other renderer
            // type is left on.
            foreach (Renderer renderer in templateRenderers)
                if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer) renderer.enabled = false;
            // Order matters: body, spear and suit fill slots 0 to 2, which CreateSuitSkin relies
            // on. The longsword and hammer are appended after them only when present.
            List<CharacterModel.RendererInfo> renderers = new List<CharacterModel.RendererInfo> {
                RendererInfo(bodyRig.renderer),
                RendererInfo(weaponRig.renderer), RendererInfo(suitRenderer)
            };
            if (swordRenderer) renderers.Add(RendererInfo(swordRenderer));
            if (hammerRenderer) renderers.Add(RendererInfo(hammerRenderer));
            model.baseRendererInfos = renderers.ToArray();
            Log.Info($"DALVEVIK model applied to {model.name}: {bonesDriven} pose joints, " +
                $"{bodyScale:P0} body, {weaponScale:P0} spear.");
        }

        /// <summary>
        /// The renderer's current sharedMaterial becomes the default material.
        /// </summary>
        private static CharacterModel.RendererInfo RendererInfo(SkinnedMeshRenderer renderer) => new CharacterModel.RendererInfo {
            renderer = renderer, defaultMaterial = renderer.sharedMaterial,
            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
        };
        /// <summary>
        /// Parenting with worldPositionStays false makes the given pose relative to the parent.
        /// </summary>
        private static Transform CreateChild(Transform parent, string name, Pose pose) {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = pose.position;
            child.localRotation = pose.rotation;
            return child;
        }
        private static Pose ReadPose(BinaryReader reader) => new Pose(
            ReadVector(reader), new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()).normalized);
        private static Vector3 ReadVector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        /// <summary>
        /// Rejects zero, negative or oversized counts before any array is allocated. For example, a
        /// bone count of 161 against a maximum of 160 throws.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int max, string label) {
            int count = reader.ReadInt32();
            if (count <= 0 || count > max) throw new InvalidDataException($"Invalid DALVEVIK {label} count: {count}.");
            return count;
        }

        /// <summary>
        /// The 2x2 texture is a placeholder that LoadImage resizes. linear is true for normal and
        /// metallic maps so they skip sRGB conversion. The final true makes the texture
        /// non-readable after upload.
        /// </summary>
        private static Texture2D LoadTexture(string path, bool linear) {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
                name = Path.GetFileNameWithoutExtension(path),
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                wrapMode = TextureWrapMode.Clamp
            };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
                throw new InvalidDataException("Invalid texture " + Path.GetFileName(path) + ".");
            return texture;
        }

        /// <summary>
        /// Uses Unity's Standard shader when it is supported and otherwise the game's deferred
        /// standard shader. The BaseColor and Normal PNGs are required, since a missing file throws
        /// an IO error, but the metallic-smoothness map is optional and used only with Standard.
        /// </summary>
        private static Material CreateMaterial(string directory, string label, float metal, float gloss) {
            Shader standard = Shader.Find("Standard");
            bool isStandard = standard && standard.isSupported;
            Shader shader = isStandard ? standard : Shader.Find("Hopoo Games/Deferred/Standard");
            if (!shader) throw new InvalidOperationException("No compatible Unity material shader was found.");
            string prefix = Path.Combine(directory, "DALVEVIK_" + label);
            Material material = new Material(shader) { name = "DALVEVIK " + label };
            material.SetTexture("_MainTex", LoadTexture(prefix + "_BaseColor.png", false));
            // The two shaders name their normal-map property differently.
            material.SetTexture(isStandard ? "_BumpMap" : "_NormalTex", LoadTexture(prefix + "_Normal.png", true));
            if (isStandard) {
                material.EnableKeyword("_NORMALMAP");
                material.SetFloat("_BumpScale", 1f);
                material.SetFloat("_Metallic", metal);
                material.SetFloat("_Glossiness", gloss);
                if (File.Exists(prefix + "_MetallicSmoothness.png")) {
                    material.SetTexture("_MetallicGlossMap", LoadTexture(prefix + "_MetallicSmoothness.png", true));
                    material.SetFloat("_GlossMapScale", 1f);
                    material.EnableKeyword("_METALLICGLOSSMAP");
                }
            }
            else if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", gloss);
            return material;
        }

        private sealed class Rig {
            internal readonly Bone[] bones;
            private readonly Mesh mesh;
            internal readonly DALVEVIKSuit suit;
            internal int FindBone(string name) {
                int index = Array.FindIndex(bones, bone => bone.name == name);
                if (index < 0) throw new InvalidDataException("DALVEVIK rig is missing " + name + ".");
                return index;
            }
            internal Rig(BinaryReader reader, string name, Material suitMaterial = null) {
                // A rig may have at most 160 bones.
                bones = new Bone[ReadCount(reader, 160, "bone")];
                Matrix4x4[] bind = new Matrix4x4[bones.Length], pose = new Matrix4x4[bones.Length];
                for (int i = 0; i < bones.Length; i++) {
                    string bone = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
                    int parent = reader.ReadInt32();
                    // A parent must come earlier in the list, and -1 marks a root. That lets the
                    // bind matrices be built in one pass and lets Instantiate create parents
                    // before their children.
                    if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid DALVEVIK parent bone for " + bone + ".");
                    Pose localPose = ReadPose(reader);
                    bones[i] = new Bone(bone, parent, localPose);
                    Matrix4x4 local = Matrix4x4.TRS(localPose.position, localPose.rotation, Vector3.one);
                    // bind[i] chains the parent transforms into the bone's model-space matrix. Its
                    // inverse is the bind pose Unity needs for skinning.
                    bind[i] = parent < 0 ? local : bind[parent] * local;
                    pose[i] = bind[i].inverse;
                }
                // The limits are 250000 vertices and 900000 indices.
                int vertices = ReadCount(reader, 250000, "vertex"), indices = ReadCount(reader, 900000, "index");
                Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
                Vector2[] uvs = new Vector2[vertices];
                BoneWeight[] skinning = new BoneWeight[vertices];
                int[] triangles = new int[indices];
                for (int i = 0; i < vertices; i++) {
                    positions[i] = ReadVector(reader);
                    normals[i] = ReadVector(reader);
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    skinning[i] = new BoneWeight {
                        boneIndex0 = reader.ReadUInt16(), weight0 = reader.ReadSingle(),
                        boneIndex1 = reader.ReadUInt16(), weight1 = reader.ReadSingle(),
                        boneIndex2 = reader.ReadUInt16(), weight2 = reader.ReadSingle(),
                        boneIndex3 = reader.ReadUInt16(), weight3 = reader.ReadSingle()
                    };
                }
                for (int i = 0; i < indices; i++) triangles[i] = reader.ReadInt32();
                // 32-bit indices allow meshes with more than 65535 vertices.
                mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.vertices = positions;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.triangles = triangles;
                mesh.bindposes = pose;
                mesh.boneWeights = skinning;
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                // Uploading with true drops the CPU-side mesh data. That is why the suit gets the
                // raw arrays built above instead of reading the mesh back.
                mesh.UploadMeshData(true);
                if (suitMaterial) {
                    string[] names = Array.ConvertAll(bones, bone => bone.name);
                    suit = new DALVEVIKSuit(positions, normals, uvs, skinning, triangles, pose, names, suitMaterial);
                }
            }
            /// <summary>
            /// Only valid for a rig built with a suit material, because it reads suit.
            /// </summary>
            internal SkinnedMeshRenderer CreateSuitRenderer(SkinnedMeshRenderer bodyRenderer) {
                SkinnedMeshRenderer renderer = CreateChild(bodyRenderer.transform, "DALVEVIK fitted suit", Pose.identity)
                    .gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = suit.garments;
                renderer.sharedMaterial = suit.fabric;
                renderer.rootBone = bodyRenderer.rootBone;
                renderer.bones = bodyRenderer.bones;
                // Reuses the body renderer's bounds because the suit follows the same bones.
                renderer.localBounds = bodyRenderer.localBounds;
                renderer.gameObject.SetActive(false);
                return renderer;
            }
            /// <summary>
            /// Every call builds a new Transform set. transforms[bone.parent] already exists
            /// because parents always come first.
            /// </summary>
            internal (Transform[] bones, SkinnedMeshRenderer renderer) Instantiate(Transform root, Material material) {
                Transform[] transforms = new Transform[bones.Length];
                for (int i = 0; i < bones.Length; i++) {
                    Bone bone = bones[i];
                    transforms[i] = CreateChild(bone.parent < 0 ? root : transforms[bone.parent], bone.name, bone.pose);
                }
                SkinnedMeshRenderer renderer = CreateChild(root, mesh.name, Pose.identity)
                    .gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.sharedMaterial = material;
                renderer.rootBone = root;
                renderer.bones = transforms;
                Bounds bounds = mesh.bounds;
                // Expand adds 1.8 to each axis of the size, or 0.9 on each side, so the skinned
                // mesh is less likely to be culled when posed beyond its rest bounds.
                bounds.Expand(1.8f);
                renderer.localBounds = bounds;
                return (transforms, renderer);
            }
        }
        /// <summary>
        /// Holds a bone's name, its parent index (-1 for a root) and its local rest pose relative
        /// to the parent.
        /// </summary>
        private readonly struct Bone {
            internal readonly string name;
            internal readonly int parent;
            internal readonly Pose pose;
            internal Bone(string name, int parent, Pose pose) { this.name = name; this.parent = parent; this.pose = pose; }
        }
    }
}
