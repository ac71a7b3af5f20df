/*
 * Copies each registered web view's texture into its own surface texture every frame, using one
 * shared blit material. AddWebView creates a GameObject with a WebViewBlitSurface, stores it in a
 * static dictionary keyed by the view and raises WebViewAdded. UpdateWebView resizes that surface
 * and raises WebViewUpdated, and RemoveWebView destroys it. Update walks the dictionary and blits
 * a surface only when its CheckIfEnabled returns true, skipping World surfaces whose renderer is
 * not visible. Every static method reads the dictionary that Awake creates, so Awake has to run
 * before any of them is called.
 */
using System;
using System.Collections.Generic;
using Zensatra.Browser;
using Zensatra.Managers;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Vuplex.WebView;
using Component = UnityEngine.Component;

namespace Zensatra.Systems.Browser
{
    [InstantiateOnStart]
    public class WebViewBlitSystem : ZensatraManager<WebViewBlitSystem>
    {
        /// <summary>
        /// Holds one surface per web view, since AddWebView refuses duplicates; RemoveWebView drops
        /// the entry at once, even though its GameObject is destroyed later.
        /// </summary>
        private static Dictionary<IWebView, WebViewBlitSurface> blitSurfaces;
        private static Material blitMaterial;
        
        [UsedImplicitly]
        public static event Action<IWebView> WebViewAdded;
        
        [UsedImplicitly]
        public static event Action<IWebView> WebViewUpdated;

        protected override void Awake()
        {
            base.Awake();
            
            blitSurfaces = new Dictionary<IWebView, WebViewBlitSurface>();
            // The shader is loaded once here, and this single material is shared by all blits.
            blitMaterial = new Material(Resources.Load("Shaders/WebViewBlitShader") as Shader);
        }

        private void Update()
        {
            // Loop through every blit surface 
            foreach (var (webView, blitSurface) in blitSurfaces)
            {
                // Check that the blit surface wants to update
                if (blitSurface.CheckIfEnabled())
                {
                    // In the case of a world webview, only update if it's visible
                    var renderer = blitSurface.Type == WebViewBlitSurface.SurfaceType.World ? blitSurface.Renderer : null;
                    // Canvas surfaces get a null renderer here, so Unity's null check makes them
                    // blit on every frame they are enabled. A World surface whose renderer is
                    // missing or destroyed also passes and blits.
                    if (!renderer || renderer.isVisible)
                    {
                        // Draws the view's texture into the surface's texture through the shared
                        // material.
                        Graphics.Blit(webView.Texture, blitSurface.Texture, blitMaterial);
                    }
                }
            }
        }
        
        public static void AddWebView(IWebView webView, bool canvas, GameObject gameObject)
        {
            // A repeat call for a view already present only logs, and the existing surface is left
            // unchanged.
            if (blitSurfaces.ContainsKey(webView))
            {
                Debug.LogError("WebViewBlitSystem::AddWebView: WebView already added!");
                return;
            }

            // The view must be a MonoBehaviour or the cast throws; its GameObject's name only
            // labels the new surface object.
            var go = new GameObject("Blit surface for " + ((MonoBehaviour)webView).gameObject.name);
            var blitSurface = go.AddComponent<WebViewBlitSurface>();

            // The canvas flag picks Canvas over World, and only World surfaces are culled by
            // visibility.
            blitSurface.Initialize(webView, canvas ? WebViewBlitSurface.SurfaceType.Canvas : WebViewBlitSurface.SurfaceType.World, gameObject);

            blitSurfaces.Add(webView, blitSurface);

            // Raised after the dictionary entry exists, so handlers can already call
            // GetBlitTexture or GetBlitMaterial for this view.
            WebViewAdded?.Invoke(webView);
        }
        
        public static void UpdateWebView(IWebView webView)
        {
            // Unknown views are ignored without logging, and no event is raised for them.
            if (blitSurfaces.TryGetValue(webView, out var blitSurface))
            {
                // The surface takes the view's current size before listeners hear of the change.
                blitSurface.Resize(webView.Size);
                WebViewUpdated?.Invoke(webView);
            }
        }
        
        public static void RemoveWebView(IWebView webView)
        {
            if (blitSurfaces.TryGetValue(webView, out var blitSurface))
            {
                // Destroy is deferred to the end of the frame, but the entry is removed now, so
                // the next Update no longer blits this view.
                UnityEngine.Object.Destroy(blitSurface.gameObject);
                blitSurfaces.Remove(webView);
            }
        }
        
        public static void SetOverrideCanvas(IWebView webView, Canvas canvas)
        {
            if (!blitSurfaces.TryGetValue(webView, out var blitSurface))
            {
                Debug.LogError("WebViewBlitSurface::SetOverrideCanvas: WebViewBlitSurface not found!");
                return;
            }

            blitSurface.SetOverrideCanvas(canvas);
        }

        public static bool IsAlwaysEnabled(IWebView webView)
        {
            if (blitSurfaces.TryGetValue(webView, out var blitSurface))
            {
                return blitSurface.IsAlwaysEnabled();
            }
            
            Debug.LogError("WebViewBlitSurface::IsAlwaysEnabled: Surface not found!");
            // After logging, a view that is not found reads as not always enabled.
            return false;
        }

        public static void SetAlwaysEnabled(IWebView webView, bool enabled)
        {
            if (blitSurfaces.TryGetValue(webView, out var blitSurface))
            {
                blitSurface.SetAlwaysEnabled(enabled);
                return;
            }
            
            Debug.LogError("WebViewBlitSurface::SetAlwaysEnabled: Surface not found!");
        }

        public static Texture GetBlitTexture(IWebView webview)
        {
            // Returns null for a view that was never added or has been removed; GetBlitMaterial
            // below follows the same rule.
            return blitSurfaces.TryGetValue(webview, out var blitSurface) ? blitSurface.Texture : null;
        }

        public static Material GetBlitMaterial(IWebView webView)
        {
            return blitSurfaces.TryGetValue(webView, out var blitSurface) ? blitSurface.Material : null;
        }
        
        [BurstCompile(CompileSynchronously = true)]
        private struct WebViewCullJob : IJobParallelFor
        {
            public float3 TargetPosition;
            public float3 TargetRotation;
            
            [ReadOnly] public NativeArray<float> MaxDistances;
            [ReadOnly] public NativeArray<float3> Positions;
            [ReadOnly] public NativeArray<float3> Rotations;
            
            [WriteOnly] public NativeArray<bool> Active;
            
            public void Execute(int index)
            {
                if (math.distance(Positions[index], TargetPosition) >
                    MaxDistances[index])
                {
                    Active[index] = false;
                }
            }
        }
    }
}
