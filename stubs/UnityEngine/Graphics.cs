// Stand-in for the Unity engine: textures, render textures, materials and shaders hold sizes and
// pixels only; no shader runs. PNG/JPEG go through StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        /// <summary>RGBA, 4 bytes a pixel, bottom row first as in Unity.</summary>
        internal byte[] Pixels = new byte[0];
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = Math.Max(w, 0);
            height = Math.Max(h, 0);
            Pixels = new byte[width * height * 4];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Unity gives false for a texture not marked readable; this stub always gives true.
        /// </summary>
        public bool isReadable => true;
        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// format and mipChain are ignored: pixels are always 4-byte RGBA without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        /// <summary>Decodes PNG or JPEG; false leaves the texture as it was.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                Resize(img.Width, img.Height);
                int row = img.Width * 4;
                for (int y = 0; y < img.Height; y++)
                    Buffer.BlockCopy(img.Data, y * row, Pixels, (img.Height - 1 - y) * row, row);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Copies from RenderTexture.active (blank when none) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height && y + destY < height; y++)
            for (int x = 0; x < (int)source.width && x + destX < width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y;
                int di = ((y + destY) * width + x + destX) * 4;
                if (src != null && sx < src.width && sy < src.height)
                    Buffer.BlockCopy(src.Pixels, (sy * src.width + sx) * 4, Pixels, di, 4);
                else
                    Pixels[di + 3] = 255;
            }
        }

        /// <summary>
        /// Unity uploads the changes to the GPU here; in this stub Pixels is the only copy, so both
        /// overloads do nothing.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        public byte[] EncodeToPNG() => Encode((w, s) => w.WritePng(TopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));
        public byte[] EncodeToJPG() => EncodeToJPG(75);
        public byte[] EncodeToJPG(int quality) => Encode((w, s) => w.WriteJpg(TopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s, quality));

        private byte[] Encode(Action<ImageWriter, Stream> write)
        {
            if (width == 0 || height == 0) return null;
            using var ms = new MemoryStream();
            write(new ImageWriter(), ms);
            return ms.ToArray();
        }

        private byte[] TopDown()
        {
            var data = new byte[Pixels.Length];
            int row = width * 4;
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(Pixels, y * row, data, (height - 1 - y) * row, row);
            return data;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }

        public RenderTexture(int width, int height, int depth) { Resize(width, height); this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        /// <summary>
        /// These always give true, and Release frees nothing, so IsCreated stays true after
        /// Release, where Unity gives false.
        /// </summary>
        public bool Create() => true;
        public bool IsCreated() => true;
        public void Release() { }

        /// <summary>
        /// Each call builds a new texture and ReleaseTemporary does nothing, where Unity reuses
        /// pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, where Unity gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Keeps its values; nothing is drawn with them.</summary>
    public class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> _floats = new System.Collections.Generic.Dictionary<string, float>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public void SetFloat(string property, float value) => _floats[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out var v) ? v : 0f;
        public void SetVector(string property, Vector4 value) { }
        public void SetColor(string property, Color value) { }
        public void SetTexture(string property, Texture value) { }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public static class Graphics
    {
        /// <summary>Copies the pixels (scaled to the destination); the material's shader is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            dest ??= RenderTexture.active;
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
            {
                int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                Buffer.BlockCopy(source.Pixels, (sy * source.width + sx) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
            }
        }
    }

    public class Font : Object { }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>A plain font asset: the stand-in draws no text.</summary>
    public class FontAsset : UnityEngine.ScriptableObject { }
}
