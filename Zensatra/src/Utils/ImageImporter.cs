/*
 * Gets image bytes from a web request or a file, checks that they start like a PNG or JPEG,
 * uploads them to the object store under a per-team path, and only then instantiates the image
 * prefab at the given pose and hands it the path and bytes. The public entry points are coroutines
 * that report through callbacks. A step that fails calls failedCallback with a message naming that
 * step, and the chain stops there.
 */
using System;
using System.Collections;
using System.IO;
using Zensatra.Managers;
using Zensatra.Objects;
using UnityEngine;
using UnityEngine.Networking;

namespace Zensatra.Utils
{
    /// <summary>
    /// Imports an image from a URL or a local file: stores it under the team's path in the object
    /// store, then spawns the image asset at the given pose.
    /// </summary>
    public static class ImageImporter
    {
        public static IEnumerator ImportImageAsync(string teamId, ImageAsset prefab, Vector3 position, Quaternion rotation, string url,
            Action<ImageAsset> successCallback, Action<string> failedCallback)
        {
            byte[] data = null;
            // The lambda fills data only on success. On failure DownloadImageAsync has already
            // called failedCallback, so data stays null and the import is skipped.
            yield return DownloadImageAsync(url, result => data = result, failedCallback);
            if (data != null)
            {
                yield return Import(teamId, prefab, position, rotation, data, successCallback, failedCallback);
            }
        }

        public static IEnumerator ImportImageFromFileAsync(string teamId, ImageAsset prefab, Vector3 position, Quaternion rotation, string path,
            Action<ImageAsset> successCallback, Action<string> failedCallback)
        {
            byte[] data;
            // The read stays inside the try and the yield comes after it, because C# does not
            // allow yield return in a try block that has a catch.
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                failedCallback?.Invoke($"ImageImporter::ImportImageFromFileAsync: Failed to read {path}, {e.Message}");
                yield break;
            }
            yield return Import(teamId, prefab, position, rotation, data, successCallback, failedCallback);
        }

        public static IEnumerator DownloadImageAsync(string url, Action<byte[]> successCallback, Action<string> failedCallback)
        {
            // using disposes the request after the callback has run, so the downloaded bytes are
            // handed over before the request is released.
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    successCallback?.Invoke(request.downloadHandler.data);
                }
                else
                {
                    failedCallback?.Invoke($"ImageImporter::DownloadImageAsync: Failed to download {url}, {request.error}");
                }
            }
        }

        private static IEnumerator Import(string teamId, ImageAsset prefab, Vector3 position, Quaternion rotation, byte[] data,
            Action<ImageAsset> successCallback, Action<string> failedCallback)
        {
            ImageType type = GetImageType(data);
            if (type == ImageType.None)
            {
                failedCallback?.Invoke("ImageImporter::Import: Not a PNG or JPEG image");
                yield break;
            }
            string path = ImageAsset.GetImagePath(teamId, type);
            bool done = false;
            string error = null;
            // StoreObject reports through callbacks. Both of them set done, and the failure one
            // also keeps the message, so the WaitUntil below resumes in either case and error
            // tells the two apart.
            ZensatraManager<AWSManager>.Instance.StoreObject(path, data, () => done = true, e => { error = e; done = true; });
            yield return new WaitUntil(() => done);
            if (error != null)
            {
                failedCallback?.Invoke($"ImageImporter::Import: Failed to store {path}, {error}");
                yield break;
            }
            // The asset is created only after the upload succeeded, so a spawned image refers to a
            // path that was stored.
            ImageAsset asset = UnityEngine.Object.Instantiate(prefab, position, rotation);
            asset.SetImage(path, data);
            successCallback?.Invoke(asset);
        }

        private static ImageType GetImageType(byte[] data)
        {
            // Checks the leading signature bytes: 0x89 'P' 'N' 'G' for PNG and FF D8 FF for JPEG.
            // Anything else, including data too short for either check, gives None.
            if (data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                return ImageType.Png;
            }
            if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                return ImageType.Jpg;
            }
            return ImageType.None;
        }
    }
}
