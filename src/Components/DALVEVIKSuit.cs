/*
 * Splits a skinned source mesh into two new meshes over the same bones and bind poses. Triangles
 * above the collar height (apart from arm-dominated ones off the midline) and hand-dominated ones
 * below 1.028 go unchanged into a skin mesh. Every other triangle is assigned a clothing panel,
 * has its vertices reshaped, and gets UVs into one tile of a generated 768-pixel atlas. The same
 * JacketFront pattern paints both that atlas's jacket tile and a 96-pixel icon. MeshParts copies
 * each source vertex once for each panel that uses it, so panel seams keep separate UVs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObbeZo.Survivors.DALVEVIK.Components
{
    internal sealed class DALVEVIKSuit
    {
        internal readonly Mesh faceAndHands, garments;
        internal readonly Material fabric;
        internal readonly Sprite icon;
        /// <summary>
        /// Panel values become part of the MeshParts key as source × 5 + panel, so adding a sixth
        /// panel would make those keys collide.
        /// </summary>
        private enum Panel { Front, Wool, Trousers, Shoes, Cuffs }
        private const float Tail = 1.058f, Collar = 1.615f, Center = .021f;
        /// <summary>
        /// The atlas is a 2×2 grid of 384-pixel tiles.
        /// </summary>
        private const int Tile = 384, Atlas = 768;
        private static readonly Color Wool = new Color(.17f, .19f, .23f),
            Lapel = new Color(.22f, .25f, .3f), Linen = new Color(.82f, .83f, .83f),
            Silk = new Color(.47f, .074f, .12f), Leather = new Color(.076f, .068f, .072f);

        internal DALVEVIKSuit(Vector3[] positions, Vector3[] normals, Vector2[] uv, BoneWeight[] weights,
            int[] triangles, Matrix4x4[] bindPoses, string[] boneNames, Material sourceCloth)
        {
            var garment = new MeshParts(positions.Length);
            var body = new MeshParts(4200);
            var arm = new float[positions.Length];
            var hand = new float[positions.Length];
            // A bone counts as arm if its name ends in Arm or Shoulder or contains Hand. Hand
            // bones are also counted as arm.
            bool[] isArm = Array.ConvertAll(boneNames, name =>
                name.EndsWith("Arm", StringComparison.Ordinal) || name.EndsWith("Shoulder", StringComparison.Ordinal) || name.Contains("Hand"));
            bool[] isHand = Array.ConvertAll(boneNames, name => name.Contains("Hand"));
            // The loop runs over weights but writes arrays sized from positions, so both arrays
            // need the same length.
            for (int i = 0; i < weights.Length; i++)
            {
                arm[i] = Influence(weights[i], isArm);
                hand[i] = Influence(weights[i], isHand);
            }

            for (int first = 0; first < triangles.Length; first += 3)
            {
                int a = triangles[first], b = triangles[first + 1], c = triangles[first + 2];
                var center = (positions[a] + positions[b] + positions[c]) / 3f;
                // The sums cover three corners, so 1.55 means an average arm weight above about
                // .52. For hands, 1.38 means an average above .46.
                bool dominantArm = arm[a] + arm[b] + arm[c] > 1.55f;
                bool dominantHand = hand[a] + hand[b] + hand[c] > 1.38f && center.y < 1.028f;
                // These triangles go into the skin mesh unmodified, all under panel 0.
                if ((center.y > Collar && (!dominantArm || Mathf.Abs(center.x - Center) < .082f)) || dominantHand)
                {
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int source = triangles[first + corner];
                        body.Add(source, 0, positions[source], normals[source], uv[source], weights[source]);
                    }
                    continue;
                }
                // The averaged normal is not normalized, and only its z component is used later.
                var facing = (normals[a] + normals[b] + normals[c]) / 3f;
                var panel = Classify(center, facing, dominantArm);
                for (int corner = 0; corner < 3; corner++)
                {
                    int source = triangles[first + corner];
                    // Tailoring uses each corner's own arm weight. UVs come from the untailored
                    // position, so the reshaping does not move the texture.
                    var point = Tailor(positions[source], normals[source], arm[source]);
                    garment.Add(source, (int)panel, point, normals[source], ClothUV(positions[source], panel), weights[source]);
                }
            }
            faceAndHands = body.Finish("DALVEVIK formal skin and face", bindPoses);
            garments = garment.Finish("DALVEVIK tailored jacket and trousers", bindPoses);
            fabric = BuildMaterial(sourceCloth); icon = BuildIcon();
        }

        /// <summary>
        /// Every bone index is looked up in the flag array, including slots with zero weight, so
        /// all four indices must be valid bone positions.
        /// </summary>
        private static float Influence(BoneWeight weight, bool[] bones) =>
            (bones[weight.boneIndex0] ? weight.weight0 : 0f) + (bones[weight.boneIndex1] ? weight.weight1 : 0f) +
            (bones[weight.boneIndex2] ? weight.weight2 : 0f) + (bones[weight.boneIndex3] ? weight.weight3 : 0f);

        /// <summary>
        /// The checks run in order: Shoes below .099, then arm Cuffs, then Trousers below Tail.
        /// Arm-dominated triangles never reach Front.
        /// </summary>
        private static Panel Classify(Vector3 point, Vector3 facing, bool arm)
        {
            if (!arm && point.y < .3f - .201f) return Panel.Shoes;
            if (arm && point.y < Tail + .003f) return Panel.Cuffs;
            if (!arm && point.y < Tail) return Panel.Trousers;
            if (!arm && facing.z > .06f && point.z > -.038f && Mathf.Abs(point.x - Center) < .24f)
                return Panel.Front;
            return Panel.Wool;
        }

        private static Vector3 Tailor(Vector3 point, Vector3 normal, float arm)
        {
            // This factor is nonzero only between heights .105 and 1.015 and falls to zero on
            // fully arm-weighted points.
            var chest = Smooth(.105f, .22f, point.y) * (1f - Smooth(.69f, 1.015f, point.y)) * (1f - arm);
            var width = Mathf.Lerp(.113f, .221f, Mathf.InverseLerp(.92f, .11f, point.y));
            // At y = .5 the factor is 1 and the width is about .169. A point at x = .3 targets .19
            // and moves a quarter of the way there, ending at x ≈ .2725.
            point.x = Mathf.Lerp(point.x, Center + Mathf.Sign(point.x - Center) * width, chest * .25f);
            point.z = Mathf.Lerp(point.z, -.037f, chest * .22f);
            float lateral = Mathf.Abs(point.x - Center);
            // The skirt band rises from just above Tail and fades out near the collar. The outward
            // term limits the push to points that face forward and sit in front of z −.045.
            float skirt = Smooth(Tail + .012f, 1.28f, point.y) * (1f - Smooth(1.57f, 1.626f, point.y)) * (1f - arm);
            float outward = Smooth(.1f, .76f, normal.z) * Smooth(-.045f, .05f, point.z);
            // This is 1 near a line whose distance from the midline widens from .044 to .107 going
            // up. It falls off within about .02 of that line.
            float lapel = 1f - Smooth(.003f, .021f, Mathf.Abs(lateral - Mathf.Lerp(.044f, .107f, Smooth(1.25f, 1.57f, point.y))));
            float front = (1f - Smooth(.012f, .028f, lateral)) * Smooth(1.22f, 1.4f, point.y);
            // Forward-facing points in the skirt band are pushed forward by up to .029 along z.
            point.z += skirt * outward * (.013f * lapel + .016f * front);
            float cuff = arm * Smooth(1.025f, 1.028f + .057f, point.y);
            float shellOffset = .005f * skirt + .007f * cuff;
            // The final offset along the normal is at most .005 in the skirt plus .007 in the
            // cuffs.
            return point + normal * shellOffset;
        }

        /// <summary>
        /// InverseLerp clamps the input, and a start above the end reverses the ramp, as in
        /// Tailor's width.
        /// </summary>
        private static float Smooth(float start, float end, float value) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value));

        private static Vector2 ClothUV(Vector3 point, Panel panel)
        {
            float u, v; int tx, ty;
            switch (panel)
            {
                case Panel.Front: u = Mathf.InverseLerp(-.222f, .264f, point.x);
                    v = Mathf.InverseLerp(Tail - .03f, Collar + .015f, point.y); tx = 0; ty = 1; break;
                case Panel.Wool: u = Mathf.Repeat((point.x + point.z * .77f) * .89f + .5f, 1f);
                    v = Mathf.InverseLerp(Tail - .118f, Collar + .045f, point.y); tx = 1; ty = 1; break;
                case Panel.Trousers: u = Mathf.Repeat(point.x + .6f * point.z + .5f, 1f);
                    v = Mathf.InverseLerp(.06f, Tail, point.y); tx = 0; ty = 0; break;
                case Panel.Shoes: u = Mathf.InverseLerp(-.16f, .14f, point.z);
                    v = Mathf.InverseLerp(0f, .12f, point.y) * .6f; tx = 1; ty = 0; break;
                default: u = Mathf.InverseLerp(-.29f, .32f, point.x); v = Mathf.Lerp(.89f, .77f, Mathf.InverseLerp(1.028f, 1.061f, point.y)); tx = 1;
                    ty = 0; break;
            }
            // Each tile maps to 378 pixels, with a 3-pixel border inside its 384. For example,
            // Front at u = 0 and v = 0 lands at (3/768, 387/768). Shoes and Cuffs share the
            // bottom-right tile: Shoes use v up to .6 and Cuffs use .77–.89.
            return new Vector2((tx * Tile + 3f + u * 378f) / Atlas, (ty * Tile + 3f + v * 378f) / Atlas);
        }

        private static Material BuildMaterial(Material reference)
        {
            var cloth = new Material(reference.shader) { name = "DALVEVIK charcoal wool, linen and burgundy silk" };
            var atlas = new Texture2D(Atlas, Atlas, TextureFormat.RGBA32, true)
            { name = "DALVEVIK formal suit fabric and tailoring", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
            var pixels = new Color32[Atlas * Atlas];
            // The layout matches ClothUV. The top-left tile gets the jacket front. The
            // bottom-right tile gets leather, with a lapel-to-linen band above v .69. The
            // remaining tiles get wool.
            for (int y = 0; y < Atlas; y++) for (int x = 0; x < Atlas; x++)
            {
                // u and v restart from 0 to 1 in each tile.
                float u = (x % Tile) / (float)(Tile - 1), v = (y % Tile) / (float)(Tile - 1);
                float weave = Mathf.Sin(x * 2.5f + y * 1.2f) * Mathf.Cos(y * 2.1f);
                if (y >= Tile && x < Tile) pixels[y * Atlas + x] = JacketFront(u, v, weave);
                else if (y < Tile && x >= Tile)
                    pixels[y * Atlas + x] = v > .69f ? Color.Lerp(Lapel, Linen, Smooth(.78f, .84f, v)) : Leather * (.57f + Smooth(.095f, .33f, v) * .63f + .08f * weave);
                else
                {
                    float wale = Mathf.Sin(u * 73f + v * 18f) * .023f;
                    // Only the bottom-row wool, the trousers tile, gets these thin bright lines.
                    // The lines peak wherever u is a multiple of .25.
                    float highlight = y < Tile ? Mathf.Pow(.5f + .5f * Mathf.Cos(u * Mathf.PI * 8f), 28f) * .12f : 0f;
                    pixels[y * Atlas + x] = Wool * (.92f + .052f * weave + wale + highlight);
                }
            }
            // Apply(true, true) rebuilds the mipmaps and then drops the CPU-side copy of the
            // pixels.
            atlas.SetPixels32(pixels); atlas.Apply(true, true);
            cloth.SetTexture("_MainTex", atlas); cloth.color = Color.white;
            // Each property is set only if the shader declares it, so the material works with
            // either smoothness naming.
            if (cloth.HasProperty("_Metallic")) cloth.SetFloat("_Metallic", .01f);
            if (cloth.HasProperty("_Glossiness")) cloth.SetFloat("_Glossiness", .29f);
            if (cloth.HasProperty("_Smoothness")) cloth.SetFloat("_Smoothness", .29f);
            return cloth;
        }

        private static Color JacketFront(float u, float v, float weave)
        {
            // Later rules in this method overwrite earlier ones, so the order of the layers
            // matters.
            float side = (u - .5f) * 2f, lateral = Mathf.Abs(side);
            // The central opening's half-width grows from .018 to .35 between v .34 and .96.
            float spread = Mathf.Lerp(.018f, .35f, Smooth(.34f, .96f, v));
            var color = Wool * (1.1f + .055f * weave + .12f * (1f - lateral));
            // Near v .78 this narrows the lapel edge by up to .069.
            float buttonField = 1f - Smooth(.015f, .04f, Mathf.Abs(v - .78f));
            float lapelEdge = spread + Mathf.Lerp(.042f, .158f, Smooth(.38f, .82f, v)) - .069f * buttonField;
            if (v > .34f && lateral < lapelEdge)
            {
                float facings = Smooth(.34f, .48f, v), stitch = Smooth(.007f, .027f, lapelEdge - lateral);
                color = Color.Lerp(color, Color.Lerp(Lapel * .68f, Lapel, stitch), facings);
            }
            // Inside the opening, the linen base is drawn first, then a darker line and then the
            // silk region are painted over it.
            if (v > .36f && lateral < spread)
            {
                color = Linen * (.85f + .14f * (1f - lateral) + .025f * weave);
                float lapel = Mathf.Abs(lateral - (1.04f - v) * .71f);
                if (v > .76f && v < .952f && lapel < .029f) color = Color.Lerp(Linen * .66f, Linen, lapel / .029f);
                float waistcoatWidth = Mathf.Lerp(.081f, .045f, Mathf.InverseLerp(.47f, .89f, v));
                float vPoint = Mathf.InverseLerp(.409f, .48f, v);
                bool waistcoat = (v >= .827f && v <= .95f && lateral < Mathf.Lerp(.04f, .093f, Mathf.InverseLerp(.827f, .95f, v))) ||
                                 (v > .41f && v < .86f && lateral < waistcoatWidth * vPoint);
                if (waistcoat) color = Silk * (.87f + .28f * (1f - lateral * 10f) + weave * .053f + .06f * Mathf.Sin(v * 180f + side * 55f));
            }
            // This draws a thin dark vertical line at side .04, below v .43.
            if (v < .43f && Mathf.Abs(side - .04f) < .012f) color = Wool * .6f;
            // Two discs of radius .021 sit at side .065, one at v .27 and one at v .15, shaded
            // from grey toward leather at their rims.
            float radius = Mathf.Min(new Vector2((side - .065f) * .91f, v - .27f).magnitude,
                new Vector2((side - .065f) * .91f, v - .15f).magnitude);
            if (radius < .021f) color = Color.Lerp(new Color(.31f, .3f, .29f), Leather, Smooth(.006f, .019f, radius));
            // On the right side (side .32–.62), a slanted dark band is drawn with a small linen
            // patch just above it.
            float slant = v - (.666f + side * .055f);
            if (side > .32f && side < .62f && Mathf.Abs(slant) < .012f) color = Lapel * .7f;
            if (side > .38f && side < .53f && slant > .008f && slant < .043f - Mathf.Abs(side - .465f) * .19f) color = Linen * .97f;
            return color;
        }
        private static Sprite BuildIcon()
        {
            const int size = 96;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "DALVEVIK suit and tie icon" };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                var color = new Color(.052f, .079f, .12f);
                float center = Mathf.Abs(x - size / 2f);
                // The jacket covers rows 12 to 86, with a half-width of 36 up to row 57 that
                // narrows to 22 by row 87.
                bool jacket = y > 11 && y < size - 9 && center < Mathf.Lerp(36f, 22f, Mathf.InverseLerp(57f, size - 9f, y));
                // Rows are remapped to v = (y − 8)/83. A fixed weave of .35 is used, and the color
                // is brightened by 1.34.
                pixels[y * size + x] = jacket ? JacketFront(x / (size - 1f), (y - 8f) / (size - 13f), .35f) * 1.34f : color;
            }
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
        }

        /// <summary>Collects source corners without welding UVs/normals across garment panels.</summary>
        private sealed class MeshParts
        {
            private readonly List<Vector3> points, normals;
            private readonly List<Vector2> coordinates;
            private readonly List<BoneWeight> weights;
            private readonly List<int> triangles;
            private readonly Dictionary<int, int> mapped;

            internal MeshParts(int size)
            {
                points = new List<Vector3>(size); normals = new List<Vector3>(size);
                coordinates = new List<Vector2>(size); weights = new List<BoneWeight>(size);
                triangles = new List<int>(size * 3); mapped = new Dictionary<int, int>(size);
            }

            internal void Add(int source, int panel, Vector3 point, Vector3 normal, Vector2 uv, BoneWeight weight)
            {
                // The same source vertex is shared within one panel but copied across panels. The
                // skin mesh always passes panel 0.
                int key = source * 5 + panel;
                if (!mapped.TryGetValue(key, out int destination))
                {
                    destination = points.Count;
                    mapped.Add(key, destination);
                    points.Add(point); normals.Add(normal); coordinates.Add(uv); weights.Add(weight);
                }
                triangles.Add(destination);
            }

            internal Mesh Finish(string name, Matrix4x4[] bindPose)
            {
                var mesh = new Mesh();
                mesh.name = name;
                // 32-bit indices allow more than 65,535 vertices.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(points); mesh.SetNormals(normals); mesh.SetUVs(0, coordinates); mesh.SetTriangles(triangles, 0, true);
                // Tangents are computed before UploadMeshData(true), because after it the mesh's
                // CPU data is released and can no longer be read.
                mesh.bindposes = bindPose; mesh.boneWeights = weights.ToArray(); mesh.RecalculateTangents(); mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
