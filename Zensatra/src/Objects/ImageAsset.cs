/*
 * Turns encoded image bytes into a texture whose sides are powers of two and puts it on a
 * renderer's main texture, optionally giving the renderer an aspect-correct scale and a vertical
 * flip. SetData, the BaseAsset entry point, uses neither the scale nor the flip, while the public
 * SetImage overload turns both on by default. The static helpers build the file extension and a
 * unique storage path for an image.
 */
using System;
using System.IO;
using Zensatra.Interfaces;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Objects
{
    public class ImageAsset : BaseAsset
    {
        public Renderer Renderer;

        private const string JpgExtension = ".jpg";
        private const string PngExtension = ".png";
        private const FilterMode filterMode = FilterMode.Trilinear;
        private const int anisoLevel = 8;

        private void SetImage(byte[] data, bool scale = true, bool flippedY = true)
        {
            if (!Renderer)
            {
                Debug.LogError("ImageAsset::SetImage: Renderer not found!");
                return;
            }

            // A 1x1 placeholder; LoadImage replaces its size and contents with the decoded image.
            var bigTexture = new Texture2D(1, 1, TextureFormat.RGB24, true, false);
            bigTexture.LoadImage(data);

            var width = bigTexture.width;
            var height = bigTexture.height;

            // For a 1920x1080 image each side is rounded up on its own, giving 2048x2048, then
            // capped at the GPU's maximum texture size.
            int newWidth = Mathf.NextPowerOfTwo(width);
            newWidth = Mathf.Min(newWidth, SystemInfo.maxTextureSize);

            int newHeight = Mathf.NextPowerOfTwo(height);
            newHeight = Mathf.Min(newHeight, SystemInfo.maxTextureSize);

            var tempRenderTexture = RenderTexture.GetTemporary(newWidth, newHeight, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, 4);
            RenderTexture.active = tempRenderTexture;
            // Blit stretches the decoded image to fill the power-of-two render texture, so the
            // pixels are resampled rather than padded.
            Graphics.Blit(bigTexture, tempRenderTexture);

            bigTexture.Reinitialize(newWidth, newHeight);
            // ReadPixels copies from RenderTexture.active, which is why active is set before the
            // Blit and cleared only after this read.
            bigTexture.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
            bigTexture.Apply();

            RenderTexture.active = null;

            RenderTexture.ReleaseTemporary(tempRenderTexture);

            // Passing false chooses the faster, lower-quality compression.
            bigTexture.Compress(false);
            bigTexture.filterMode = filterMode;
            bigTexture.anisoLevel = anisoLevel;

            Renderer.material.SetTexture("_MainTex", bigTexture);
            
            if (scale)
            {
                // With 1920x1080 this gives a Y scale of 0.5625; a square image takes the else
                // branch and gets a scale of (1, 1, 1).
                if (width > height)
                {
                    Renderer.transform.localScale = new Vector3(1, (float)height/width, 1);
                }
                else
                {
                    Renderer.transform.localScale = new Vector3((float)width/height, 1, 1);
                }
            }

            if (flippedY)
            {
                // Keeps the aspect scale set above; without scaling, this object's scale is used.
                var baseScale = scale ? Renderer.transform.localScale : transform.localScale;
                // Negating Y mirrors the image vertically.
                Renderer.transform.localScale = new Vector3(baseScale.x, -baseScale.y, baseScale.z);
            }
        }

        public override void SetData(string path, byte[] data)
        {
            Path = path;
            SetImage(data, false, false);
        }

        public void SetImage(string path, byte[] data, bool scale = true, bool flippedY = true)
        {
            Path = path;
            SetImage(data, scale, flippedY);
        }

        public static string GetFileExtension(ImageType type)
        {
            switch (type)
            {
                case ImageType.Jpg:
                    return JpgExtension;
                case ImageType.Png:
                    return PngExtension;
                default:
                    return string.Empty;
            }
        }

        public static string GetImagePath(string teamId, ImageType type)
        {
            var fileExtension = GetFileExtension(type);
            // Gives teamId/serverKey/guid plus extension, using "nonsession" when there is no
            // current room; an ImageType other than Jpg or Png leaves the name without an
            // extension.
            return $"{teamId}/{RoomManager.Current?.serverKey ?? "nonsession"}/{Guid.NewGuid().ToString()}{fileExtension}";
        }
    }
}
