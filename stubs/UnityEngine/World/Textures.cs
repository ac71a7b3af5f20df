// Stand-in for the Unity engine's textures (Texture, Texture2D, RenderTexture, Sprite, TextAsset)
// and Graphics, written from this program's calls only: pixels are held in memory, shaders do not
// run, and Blit copies pixels scaled.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, DXT1 = 10 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public class Texture : Object
    {
        internal Color32[] px = new Color32[0];
        internal int w, h;
        internal void Resize(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color32[w * h]; }
        public virtual int width { get => w; set => Resize(value, h); }
        public virtual int height { get => h; set => Resize(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public GraphicsFormat graphicsFormat { get; protected set; } = GraphicsFormat.R8G8B8A8_UNorm;
    }
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        byte[] loaded;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); Array.Fill(white.px, new Color32(255, 255, 255, 255)); } return white; } }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored: pixels are always held as RGBA32
        /// and graphicsFormat stays R8G8B8A8_UNorm, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public bool Reinitialize(int width, int height) { Resize(width, height); loaded = null; return true; }
        public void SetPixel(int x, int y, Color color) { px[y * w + x] = color; loaded = null; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public byte[] GetRawTextureData() => System.Runtime.InteropServices.MemoryMarshal.AsBytes(px.AsSpan()).ToArray();
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, px, Math.Min(colors.Length, px.Length)); loaded = null; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Pixels and format stay as they are, while Unity converts the texture to a compressed
        /// format.
        /// </summary>
        public void Compress(bool highQuality) { }
        // Reads from RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.w && sy < src.h && dx < w && dy < h) px[dy * w + dx] = src.px[sy * src.w + sx];
                }
            loaded = null;
        }
        // Takes the image size from a PNG or JPEG header; the pixels are not decoded (no codec
        // here), and the bytes are kept so that encoding gives them back unchanged.
        public bool LoadImage(byte[] data)
        {
            if (!ImageSize(data, out int iw, out int ih)) return false;
            Resize(iw, ih); loaded = (byte[])data.Clone();
            return true;
        }
        public byte[] EncodeToPNG() => loaded != null && IsPng(loaded) ? (byte[])loaded.Clone() : Png();
        // Kept JPEG bytes come back as they were, else the pixels as a JPEG (StbImageWriteSharp).
        public byte[] EncodeToJPG(int quality) => loaded != null && !IsPng(loaded) ? (byte[])loaded.Clone() : Jpg(quality);

        static bool IsPng(byte[] d) => d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
        static bool ImageSize(byte[] d, out int iw, out int ih)
        {
            iw = ih = 0;
            if (d == null) return false;
            if (IsPng(d)) { iw = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19]; ih = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23]; return iw > 0 && ih > 0; }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) { i++; continue; }
                int m = d[i + 1], len = d[i + 2] << 8 | d[i + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { ih = d[i + 5] << 8 | d[i + 6]; iw = d[i + 7] << 8 | d[i + 8]; return iw > 0 && ih > 0; }
                i += 2 + len;
            }
            return false;
        }
        byte[] Png()
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--) { raw.WriteByte(0); for (int x = 0; x < w; x++) { var c = px[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); } }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13]; Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        byte[] Jpg(int quality)
        {
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { var c = px[(h - 1 - y) * w + x]; int i = (y * w + x) * 4; rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a; }
            var o = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, o, quality);
            return o.ToArray();
        }
        static void Be(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static void Chunk(Stream o, string type, byte[] data)
        {
            var b = new byte[4]; Be(b, 0, (uint)data.Length); o.Write(b);
            var td = new byte[4 + data.Length]; for (int i = 0; i < 4; i++) td[i] = (byte)type[i]; data.CopyTo(td, 4);
            o.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            Be(b, 0, ~crc); o.Write(b);
        }
    }
    public class RenderTexture : Texture
    {
        bool created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) { Resize(width, height); this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth) { graphicsFormat = format; }
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
        /// <summary>
        /// Each call makes a new texture, and format, readWrite and the GraphicsFormat overload's
        /// format except via the constructor are not pooled or reused as in Unity; ReleaseTemporary
        /// only clears the created flag.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => new RenderTexture(width, height, depthBuffer) { antiAliasing = antiAliasing };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format, int antiAliasing) => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }
    public sealed class Sprite : Object { }
    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;
        public override string ToString() => text;
        public string text { get; }
    }
    public static class Graphics
    {
        // The material's shader cannot run here: the source is copied scaled to the destination.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        /// <summary>
        /// RenderTexture.active is left as it was, while Unity leaves dest set as the active render
        /// target after a blit.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (source == null || dest == null || source.w == 0 || dest.w == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = source.px[y * source.h / dest.h * source.w + x * source.w / dest.w];
        }
        /// <summary>
        /// Draws nothing here; Unity submits the mesh for rendering in the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }
}
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 88, B8G8R8A8_UNorm = 87 }
}
