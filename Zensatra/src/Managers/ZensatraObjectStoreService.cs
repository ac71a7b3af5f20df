namespace Zensatra.Managers
{
    using System;
    using Newtonsoft.Json;
    using LightBuzz.BackgroundProcessing;
    
    // struct that contains a path and data, smae as in proto
    public struct StoreBufferElement
    {
        /// <summary>
        /// Write request. Data is stored at Path, then one of the two callbacks runs. The failure
        /// callback receives a message.
        /// </summary>
        public string Path;
        public byte[] Data;
        public Action SuccessCallback;
        public Action<string> FailedCallback;
    }

    // struct that contains a path
    public struct RetrievalBufferElement
    {
        /// <summary>
        /// Read request. The success callback receives the bytes read from Path.
        /// </summary>
        public string Path;
        public Action<byte[]> SuccessCallback;
        public Action<string> FailedCallback;
    }

    // a struct to read the signed url response
    public struct SignedUrlResponse
    {
        /// <summary>
        /// Lower-case field name so it maps to the response field.
        /// </summary>
        public string fileUrl;
    }
}
