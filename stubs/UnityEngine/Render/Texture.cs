// Stand-in for Unity's textures, sprites and ImageConversion: not the real UnityEngine.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1, Trilinear }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// Holds its pixels (nothing samples them). Uploading with makeNoLongerReadable drops CPU access, as in Unity.
    public sealed partial class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Reinitialize(width, height);
        }

        public bool isReadable { get; private set; } = true;

        internal void Reinitialize(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("Texture2D size must be positive.");
            width = w; height = h; pixels = null;
        }

        internal void MarkNonReadable() => isReadable = false;

        public void SetPixels(Color[] colors)
        {
            Color32[] converted = new Color32[Check(colors?.Length ?? 0)];
            for (int i = 0; i < converted.Length; i++) converted[i] = colors[i];
            pixels = converted;
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] copy = new Color32[Check(colors?.Length ?? 0)];
            Array.Copy(colors, copy, copy.Length);
            pixels = copy;
        }

        /// <summary>
        /// Here only the readability flag changes, whereas Unity's Apply uploads the pixel data to
        /// the GPU and rebuilds mipmaps when asked.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        private int Check(int length)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (length < width * height) throw new ArgumentException("Array size must be at least width*height.");
            return width * height;
        }
    }

    public sealed partial class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// In pixels from the rect's corner, as Unity reports it.
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }

    public static class ImageConversion
    {
        /// Reads the size from a PNG's IHDR or a JPEG's SOF0/SOF2 header and resizes the texture; the
        /// pixels are not decoded (nothing renders). Anything else is rejected, like Unity's decoder.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || !(ReadPng(data, out int w, out int h) || ReadJpeg(data, out w, out h))) return false;
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        private static int BigEndian(byte[] d, int at, int bytes)
        {
            int value = 0;
            for (int i = 0; i < bytes; i++) value = value << 8 | d[at + i];
            return value;
        }

        private static bool ReadPng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != signature[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BigEndian(d, 16, 4); h = BigEndian(d, 20, 4);
            return w > 0 && h > 0;
        }

        private static bool ReadJpeg(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int at = 2; at + 4 <= d.Length;)
            {
                if (d[at] != 0xFF) return false;
                byte marker = d[at + 1];
                if (marker == 0xFF) { at++; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int length = BigEndian(d, at + 2, 2);
                if (marker == 0xC0 || marker == 0xC2)
                {
                    if (at + 9 > d.Length) return false;
                    h = BigEndian(d, at + 5, 2); w = BigEndian(d, at + 7, 2);
                    return w > 0 && h > 0;
                }
                at += 2 + length;
            }
            return false;
        }
    }
}
