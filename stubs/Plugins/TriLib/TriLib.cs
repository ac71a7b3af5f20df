// Stand-in for TriLib 2 (TriLibCore: AssetLoader, AssetLoaderContext, AssetLoaderOptions;
// TriLibCore.Interfaces: IContextualizedError; TriLibCore.Utils), written from this program's calls
// only. No model importer exists here: every load reports, on the next frame, the error an
// unreadable file gives.
using System;
using System.IO;
using UnityEngine;
using Plugins;
using TriLibCore.Interfaces;

namespace TriLibCore
{
    public class AssetLoaderOptions : ScriptableObject { }

    public class AssetLoaderContext
    {
        public GameObject RootGameObject;
    }

    public static class AssetLoader
    {
        sealed class ContextualizedError : IContextualizedError
        {
            readonly Exception inner;
            public ContextualizedError(AssetLoaderContext context, Exception inner) { Context = context; this.inner = inner; }
            public AssetLoaderContext Context { get; }
            public Exception GetInnerException() => inner;
        }

        public static AssetLoaderContext LoadModelFromStream(Stream stream, string fileName, string fileExtension,
            Action<AssetLoaderContext> onLoad, Action<AssetLoaderContext> onMaterialsLoad, Action<AssetLoaderContext, float> onProgress,
            Action<IContextualizedError> onError, GameObject wrapperGameObject, AssetLoaderOptions assetLoaderOptions)
        {
            var context = new AssetLoaderContext();
            var error = new ContextualizedError(context, new NotSupportedException($"No importer for '{fileExtension}' models: the file cannot be read"));
            FrameHook.NextFrame(() => onError?.Invoke(error));
            return context;
        }
    }
}

namespace TriLibCore.Interfaces
{
    public interface IContextualizedError
    {
        AssetLoaderContext Context { get; }
        Exception GetInnerException();
    }
}

namespace TriLibCore.Utils
{
    // The program only imports this namespace.
    internal static class Namespace { }
}
