/*
 * Holds a model's raw bytes and the file type read from its path, and accepts them only once
 * before handing itself to ModelManager.Queue. Callers read the bytes, the extension and whether
 * the import sound is allowed through read-only properties.
 */
using System.IO;
using System.Linq;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Objects
{
    public class ModelAsset : BaseAsset
    {
        private byte[] data;
        public byte[] Data => data;

        private string extension;
        public string Extension => extension;

        private bool playImportSound;
        public bool PlayImportSound => playImportSound;

        /// <summary>
        /// Set only after a usable extension has been found, so a call rejected for its path can be
        /// retried, but successful data can never be replaced.
        /// </summary>
        private bool dataSet;

        public override void SetData(string path, byte[] data)
        {
            if (dataSet)
            {
                Debug.LogWarning($"ModelAsset::SetData: Overwriting model data prevented!");
                return;
            }

            Path = path;
            extension = GetExtensionFromPath(path);
            if (string.IsNullOrEmpty(extension))
            {
                Debug.LogError($"ModelAsset::SetData: Could not determine model type from path " + path);
                return;
            }
            dataSet = true;

            // Stored before queueing so ModelManager sees the bytes.
            this.data = data;

            ModelManager.Queue(this);
        }

        public override bool UseIndicator() => true;

        public void AllowImportSound()
        {
            playImportSound = true;
        }

        private static string GetExtensionFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogError("ModelAsset::GetExtensionFromPath: Path not found!");
                return null;
            }

            // "models/chair.GLB?v=2" splits on '.' to "GLB?v=2", drops the query and yields "glb";
            // a path with no dot returns the whole path lowercased.
            return path.Split('.').LastOrDefault().Split('?').FirstOrDefault().ToLower();
        }

        public static string GetModelPath(string teamId, string fileType)
        {
            // fileType is appended as given, so it must include its leading dot.
            return $"{teamId}/{RoomManager.Current?.serverKey ?? "nonsession"}/{System.Guid.NewGuid().ToString()}{fileType}";
        }
    }
}
