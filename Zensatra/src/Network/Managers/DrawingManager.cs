/*
 * Keeps 3D line drawings in sync. A line created locally announces itself with a Start message and
 * its color, then sends each added point, color change and end over the reliable channel. A line
 * created elsewhere asks for its current data and replays it. Lines are tracked by network
 * instance id in a dictionary recreated before each scene load. Incoming Update, Stop and SetColor
 * messages go to the line with the matching id. Event handlers are attached only to locally
 * created lines, so points applied to remote lines are not sent back out.
 */
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using Zensatra.Utils;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Network.Managers
{
    [InstantiateOnStart]
    public class DrawingManager : ZensatraManager<DrawingManager>
    {
        /// <summary>
        /// Maps network instance id to line. It is filled by AddDrawing and emptied entry by entry
        /// by RemoveDrawing.
        /// </summary>
        private Dictionary<uint, DrawingLine> drawings;

        protected override void Awake()
        {
            base.Awake();
            SessionClient.Instance.OnReady(delegate
            {
                // All four listeners are registered only after the session client reports ready.
                SessionClient.Instance.ListenReliable<DrawingUpdate>(Zensatra.Protocol.Message.Drawing.Update, DrawingUpdate);
                SessionClient.Instance.ListenReliable<ObjectIdentity>(Zensatra.Protocol.Message.Drawing.Stop, DrawingStop);
                SessionClient.Instance.ListenReliable<Protocol.Proto.Drawing>(Zensatra.Protocol.Message.Drawing.SetColor, SetColor);
                SessionClient.Instance.ListenReliable<DrawingResponse>(Zensatra.Protocol.Message.Drawing.DataResponse, DataResponse);
            });
            LocalScene.BeforeSceneLoaded += Initialize;
        }

        private void DataResponse(DrawingResponse response)
        {
            // The reply is applied only if its ClientId matches this client's id, the id
            // AddDrawing sent in its DataRequest.
            if ((response?.ClientId ?? 0) != SessionClient.Instance.ClientId) return;
            if (drawings.TryGetValue(response.Drawing.InstanceId, out DrawingLine drawing) && drawing)
            {
                // Replays the line's points, color and ended flag across frames through the load
                // coroutine manager.
                NetworkLoadCoroutineManager.StartLoadCoroutine(LoadEnumerator(drawing,
                                                                              response.Drawing.Points,
                                                                              response.Drawing.Color,
                                                                              response.Drawing.Ended));
            }
        }

        private void SetColor(Protocol.Proto.Drawing color)
        {
            // A null message falls back to instance id 0. A line whose Unity object was destroyed
            // is skipped.
            if (drawings.TryGetValue(color?.InstanceId ?? 0, out DrawingLine drawing))
            {
                if (drawing)
                    drawing.SetColor(color.Color.ToColor());
            }
        }

        private void DrawingStop(ObjectIdentity identity)
        {
            if (drawings.TryGetValue(identity?.InstanceId ?? 0, out DrawingLine drawing))
            {
                if (drawing)
                    drawing.EndLine();
            }
        }

        /// <summary>
        /// Each live point from the drawing client is appended as it arrives, after conversion to a
        /// Unity vector.
        /// </summary>
        private void DrawingUpdate(DrawingUpdate update)
        {
            if (drawings.TryGetValue(update.InstanceId, out DrawingLine drawing) && drawing)
            {
                drawing.AddPoint(update.Point.ToVector3());
            }
        }

        private void Initialize()
        {
            drawings = new Dictionary<uint, DrawingLine>();
        }

        /// <summary>
        /// Waits one frame, then clears the line and sets its color, so the sent state replaces
        /// whatever the line held. It then adds one point per frame. For example, three points with
        /// ended true finish on the fourth frame, with EndLine there. Unlike the point loop, the
        /// clear, the color and the final EndLine are not guarded against a destroyed line.
        /// </summary>
        private IEnumerator LoadEnumerator(DrawingLine drawing, IList<Protocol.Proto.Vector3> points, Protocol.Proto.Vector4 color, bool ended)
        {
            yield return null;
            drawing.Clear();
            drawing.SetColor(color.ToColor());
            for (int i = 0; i < points.Count; i++)
            {
                if (drawing == null) yield break;
                drawing.AddPoint(points[i].ToVector3());
                yield return null;
            }
            if (ended)
                drawing.EndLine();
        }

        /// <summary>
        /// The creation method decides the role. A locally created line announces itself and
        /// streams changes, while any other line only pulls existing data.
        /// </summary>
        public static void AddDrawing(DrawingLine drawing)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            if (!identity) return;
            identity.WhenReady(delegate
            {
                // Lines not created locally request their data. The reply arrives in DataResponse,
                // filtered by this client's id.
                if (identity.CreationMethod != ObjectCreationMethod.CreatedLocally)
                {
                    SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing.DataRequest, new DrawingRequest
                    {
                        InstanceId = identity.InstanceId,
                        ClientId = SessionClient.Instance.ClientId
                    });
                }
                else
                {
                    // A locally created line sends Start with its current color.
                    SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing.Start, new Protocol.Proto.Drawing
                    {
                        InstanceId = identity.InstanceId,
                        Color = Conversions.ToVector4(drawing.Color)
                    });
                }
                // Both branches register the line. Add throws if the instance id is already
                // present.
                Instance.drawings.Add(identity.InstanceId, drawing);
            });
            // This check runs at call time, outside WhenReady, so it sees the creation method as
            // it is when AddDrawing is called.
            if (identity.CreationMethod == ObjectCreationMethod.CreatedLocally)
            {
                drawing.PointAdded += OnPointAdded;
                drawing.LineEnded += OnLineEnded;
                drawing.ColorSet += OnColorSet;
            }
        }

        public static void RemoveDrawing(DrawingLine drawing)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            if (!identity) return;
            identity.WhenReady(delegate
            {
                WeakInstance?.drawings.Remove(identity.InstanceId);
            });
        }

        /// <summary>
        /// Each point becomes its own reliable Update message, sent once the identity is ready.
        /// </summary>
        private static void OnPointAdded(DrawingLine drawing, UnityEngine.Vector3 point)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            identity.WhenReady(delegate
            {
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing.Update, new DrawingUpdate
                {
                    InstanceId = identity.InstanceId,
                    Point = point.ToVector3()
                });
            });
        }

        /// <summary>
        /// Sends the new color as a Vector4, tagged with the line's instance id.
        /// </summary>
        private static void OnColorSet(DrawingLine drawing, Color color)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            identity.WhenReady(delegate
            {
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing.SetColor, new Protocol.Proto.Drawing
                {
                    InstanceId = identity.InstanceId,
                    Color = Conversions.ToVector4(color)
                });
            });
        }

        /// <summary>
        /// Sends Stop with just the instance id. Receivers call EndLine in DrawingStop.
        /// </summary>
        private static void OnLineEnded(DrawingLine drawing)
        {
            NetworkIdentity identity = drawing.GetComponent<NetworkIdentity>();
            identity.WhenReady(delegate
            {
                SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Drawing.Stop, new ObjectIdentity
                {
                    InstanceId = identity.InstanceId
                });
            });
        }
    }
}
