// Stand-in for LightBuzz JPEG (LightBuzz.Jpeg: JpegEncoder, PixelFormat;
// LightBuzz.BackgroundProcessing), written from this program's calls only. The encoding is done
// by the served StbImageWriteSharp package.
using System;
using System.IO;
using StbImageWriteSharp;

namespace LightBuzz.Jpeg
{
    public enum PixelFormat { RGBA, BGRA }

    public class JpegEncoder : IDisposable
    {
        public byte[] Encode(byte[] pixels, int width, int height, int quality, PixelFormat format)
        {
            var rgba = pixels;
            if (format == PixelFormat.BGRA)
            {
                rgba = (byte[])pixels.Clone();
                for (int i = 0; i + 3 < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
            }
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(rgba, width, height, ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        public void Dispose() { }
    }
}

namespace LightBuzz.BackgroundProcessing
{
    // The program only imports this namespace.
    internal static class Namespace { }
}
