/*
 * Keeps 2D painting canvases in sync over the session's reliable channel. Local canvas events go
 * out as stroke and clear messages, and incoming messages are applied to the registered canvas
 * with the same network instance id. Canvases are kept in a dictionary that is recreated before
 * each scene load, so registrations don't outlive a scene. When a canvas registers, it asks for
 * the existing strokes once its identity is ready. The reply is accepted only for this client,
 * sorted, and replayed across frames by a load coroutine.
 */
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Objects;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using Zensatra.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Network.Managers
{
    [InstantiateOnStart]
    public class Drawing2DManager : ZensatraManager<Drawing2DManager>
    {
        /// <summary>
        /// Maps network instance id to canvas. Entries are added only by AddCanvas once the
        /// identity is ready, and an entry can outlive its Unity object, hence the truthiness
        /// checks after each lookup.
        /// </summary>
        private Dictionary<uint, PaintingCanvas> canvases;

        protected override void Awake()
        {
            base.Awake();
            // The listeners are registered inside the OnReady callback, so no Drawing2D message is
            // handled before the session client is ready.
            SessionClient.Instance.OnReady(delegate
            {
                SessionClient.Instance.ListenReliable<Drawing2DStroke>(Zensatra.Protocol.Message.Drawing2D.AddStroke, AddStroke);
                SessionClient.Instance.ListenReliable<Protocol.Proto.Drawing2D>(Zensatra.Protocol.Message.Drawing2D.Response, Response);
                SessionClient.Instance.ListenReliable<Protocol.Proto.Drawing2D>(Zensatra.Protocol.Message.Drawing2D.Clear, Clear);
            });
            // Initialize replaces the dictionary before every scene load, dropping all canvases
            // registered in the previous scene.
            LocalScene.BeforeSceneLoaded += Initialize;
        }

        private void Clear(Protocol.Proto.Drawing2D clear)
        {
            // A null message falls back to instance id 0. The `canvas` test skips entries whose
            // Unity object has been destroyed.
            if (canvases.TryGetValue(clear?.InstanceId ?? 0, out PaintingCanvas canvas) && canvas)
                canvas.Clear(false);
        }

        private void Response(Protocol.Proto.Drawing2D response)
        {
            // Only the reply whose ClientId matches this client's id is applied. That is the id
            // AddCanvas put in its request.
            if ((response?.ClientId ?? 0) != SessionClient.Instance.ClientId) return;
            if (canvases.TryGetValue(response.InstanceId, out PaintingCanvas canvas) && canvas)
            {
                // Each protocol stroke is converted into the same slot. They are then sorted with
                // StrokeComparer, so LoadEnumerator receives them in that comparer's order.
                PaintingCanvas.BrushStroke[] strokes = new PaintingCanvas.BrushStroke[response.Strokes.Count];
                for (int i = 0; i < response.Strokes.Count; i++)
                {
                    Drawing2DStroke stroke = response.Strokes[i];
                    strokes[i] = Conversions.ToStroke(stroke);
                }
                Array.Sort(strokes, new PaintingCanvas.StrokeComparer());
                // The replay runs as a load coroutine, one stroke per frame, instead of all at
                // once inside the message handler.
                NetworkLoadCoroutineManager.StartLoadCoroutine(LoadEnumerator(canvas, strokes));
            }
        }

        private void AddStroke(Drawing2DStroke stroke)
        {
            if (canvases != null &&
                canvases.TryGetValue(stroke?.InstanceId ?? 0, out PaintingCanvas canvas) &&
                canvas)
            {
                // A live stroke from another client is applied immediately, with no ordering wait.
                canvas.ExecuteBrushStroke(Conversions.ToStroke(stroke), false);
            }
        }

        private void Initialize()
        {
            canvases = new Dictionary<uint, PaintingCanvas>();
        }

        /// <summary>
        /// Marks the canvas as loading and applies one stroke per frame. A stroke with a nonzero
        /// Order waits until the canvas's LatestStroke is exactly Order - 1; Order 0 never waits.
        /// For example, with LatestStroke at 4, a stroke with Order 5 runs at once, while one with
        /// Order 6 waits frame by frame. The repeated null checks use Unity's destroyed-object
        /// equality. A canvas destroyed mid-load ends the coroutine without SetLoading(false).
        /// </summary>
        private IEnumerator LoadEnumerator(PaintingCanvas canvas, PaintingCanvas.BrushStroke[] data)
        {
            if (canvas == null) yield break;
            canvas.SetLoading(true);
            for (int i = 0; i < data.Length; i++)
            {
                if (canvas == null) yield break;
                // Checked once per frame, so a gap in the order sequence keeps this loop waiting
                // for as long as the canvas exists.
                while ((data[i].Order != 0 && data[i].Order != canvas.LatestStroke + 1))
                {
                    if (canvas == null) yield break;
                    yield return null;
                }
                if (canvas == null) yield break;
                canvas.ExecuteBrushStroke(data[i], false);
                yield return null;
            }
            if (canvas == null) yield break;
            canvas.SetLoading(false);
        }

        /// <summary>
        /// The data request and the registration wait for WhenReady, because they need the
        /// identity's InstanceId. The event handlers are attached straight away.
        /// </summary>
        public static void AddCanvas(PaintingCanvas canvas)
        {
            NetworkIdentity identity = canvas.GetComponent<NetworkIdentity>();
            identity?.WhenReady(delegate
            {
                Protocol.Proto.Drawing2D request = new Protocol.Proto.Drawing2D
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId
                };
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing2D.Request, request);
                // Dictionary.Add throws if a canvas with the same instance id is already
                // registered.
                Instance.canvases.Add(identity.InstanceId, canvas);
            });
            // The handlers are static, so one pair serves every registered canvas.
            canvas.StrokeAdded += OnStrokeAdded;
            canvas.Cleared += OnCleared;
        }

        /// <summary>
        /// Removes by the instance id of the DrawingLine's NetworkIdentity. WeakInstance?. makes
        /// this do nothing when the manager instance is gone.
        /// </summary>
        public static void RemoveDrawing(DrawingLine drawing)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            if (!identity) return;
            identity.WhenReady(delegate
            {
                WeakInstance?.canvases.Remove(identity.InstanceId);
            });
        }

        /// <summary>
        /// Converts the stroke, stamps it with the canvas's instance id, and sets Color from the
        /// brush color's r, g, b, a as X, Y, Z, W before sending.
        /// </summary>
        private static void OnStrokeAdded(PaintingCanvas canvas, PaintingCanvas.BrushStroke brushStroke)
        {
            NetworkIdentity identity = canvas.GetComponent<NetworkIdentity>();
            identity?.WhenReady(delegate
            {
                Drawing2DStroke stroke = Conversions.ToStroke(brushStroke);
                stroke.InstanceId = identity.InstanceId;
                stroke.Color = new Protocol.Proto.Vector4
                {
                    X = brushStroke.Color.r,
                    Y = brushStroke.Color.g,
                    Z = brushStroke.Color.b,
                    W = brushStroke.Color.a
                };
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing2D.AddStroke, stroke);
            });
        }

        /// <summary>
        /// The clear message carries only the instance id. Receivers handle it in Clear.
        /// </summary>
        private static void OnCleared(PaintingCanvas canvas)
        {
            NetworkIdentity identity = canvas.GetComponent<NetworkIdentity>();
            identity?.WhenReady(delegate
            {
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing2D.Clear, new Protocol.Proto.Drawing2D
                {
                    InstanceId = identity.InstanceId
                });
            });
        }
    }
}
