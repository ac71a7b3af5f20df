// Blank placeholder data of the shared objects, which the prefabs' data would hold: the objects the
// code spawns and hands on to the others (the clock, the whiteboard, the web whiteboard with its view,
// notes, lines, models and images), each a template (out of the scene) holding its component, the network components the
// code looks up on it (NetworkIdentity, DynamicObject with its asset id, NetworkTransform, and
// NetworkAsset on an asset) and what makes it an object one can point at (collider, ObjectContext,
// GrabbableObject); the asset table of DynamicObjectInstatiator naming each by its asset id; the
// spawn list of Components/Object; the note, model and image templates of the page's handlers; and
// the tablet's tools (the 3D and 2D markers, each spawned at a part of the tablet).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zensatra.JalnoRel.Components;
using Zensatra.Network;
using Zensatra.Network.Handlers;
using Zensatra.Objects;
using Zensatra.Tools;
using Zensatra.UI;
using static Player.Placeholders;

namespace Player
{
    static class ObjectPlaceholders
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Type[] Shared = { typeof(NetworkIdentity), typeof(DynamicObject), typeof(NetworkTransform), typeof(BoxCollider), typeof(ObjectContext) };
        static Dictionary<string, GameObject> templates;

        // The shared objects by asset id.
        static Dictionary<string, GameObject> Templates => templates ??= new Dictionary<string, GameObject>
        {
            ["clock"] = Template("clock", typeof(ClockDisplay), typeof(GrabbableObject)),
            ["whiteboard"] = Template("whiteboard", typeof(PaintingCanvas), typeof(GrabbableObject)),
            ["webwhiteboard"] = Template("webwhiteboard", typeof(WebViewWhiteboard), typeof(NetworkWebView), typeof(GrabbableObject)),
            ["note"] = Template("note", typeof(TextAnnotationAsset)),
            ["line"] = Template("line", typeof(DrawingLine), typeof(MeshFilter), typeof(MeshRenderer)),
            ["model"] = Template("model", typeof(ModelAsset), typeof(NetworkAsset), typeof(GrabbableObject)),
            ["image"] = Template("image", typeof(ImageAsset), typeof(NetworkAsset), typeof(GrabbableObject)),
        };

        static GameObject Template(string assetId, Type component, params Type[] more)
        {
            var go = Placeholders.Prefab(component);
            go.name = assetId;
            foreach (var type in Shared.Concat(more)) if (!go.GetComponent(type)) go.AddComponent(type);
            go.GetComponent<DynamicObject>().AssetId = assetId;
            // What is drawn: a renderer with its own blank material (the line's on itself, the
            // note's on its mesh, the whiteboard's on its one surface mesh).
            if (go.GetComponent<MeshRenderer>() is MeshRenderer line) line.sharedMaterials = new[] { new Material((Shader)null) };
            if (go.GetComponent<TextAnnotationAsset>() is TextAnnotationAsset note) Drawn(((GameObject)Get(note, "noteMesh")).transform, "");
            // The web whiteboard's view: the plug-in's canvas web view, a part of its own.
            if (go.GetComponent<CanvasWebViewController>() is CanvasWebViewController view) Set(view, "canvasWebView", Placeholders.Child(go, typeof(Vuplex.WebView.CanvasWebViewPrefab)));
            if (go.GetComponent<PaintingCanvas>() is PaintingCanvas board)
            {
                Set(board, "useUnifiedMesh", true);
                var surface = new GameObject("Surface").transform;
                surface.SetParent(go.transform, false);
                Set(board, "unifiedMesh", Drawn(surface, "whiteboardSurface"));
                board.StickSurface.gameObject.AddComponent<BoxCollider>();
                board.Toolbar.gameObject.AddComponent<RectTransform>();
                // The snapshot's notice, shown once it is stored.
                ((GameObject)Get(board, "screenshotModal")).SetActive(false);
                // The desktop tools: a brush painting the pointer's drags on its input rect.
                var input = new GameObject("DesktopInput", typeof(RectTransform));
                input.transform.SetParent(((GameObject)Get(board, "desktopTools")).transform, false);
                var brush = input.AddComponent<WhiteboardDesktopBrush>();
                Set(brush, "inputDetector", input.AddComponent<Zensatra.CustomCanvasPointerInputDetector>());
                Set(brush, "canvas", board);
                Set(brush, "markerRadii", new[] { 0.002f, 0.004f, 0.008f, 0.016f });
            }
            return go;
        }

        static MeshRenderer Drawn(Transform part, string material)
        {
            var renderer = part.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { new Material((Shader)null) { name = material } };
            return renderer;
        }

        // Resources/Utils/LoadingIndicator, shown while an asset loads: a blank drawn template.
        static GameObject indicator;
        public static GameObject Resource(string path) => path == "Utils/LoadingIndicator" ? indicator ??= Placeholders.Prefab(typeof(MeshRenderer)) : null;

        // A manager's prefab: its part of the data above.
        public static void Fill(GameObject prefab)
        {
            if (prefab.GetComponent<DynamicObjectInstatiator>() is DynamicObjectInstatiator instatiator)
                instatiator.DynamicObjectPrefabs.Entries = Templates.Select(t => new DynamicAssetTable.Entry { AssetId = t.Key, Asset = t.Value.GetComponent<DynamicObject>() }).ToArray();
            if (prefab.GetComponentInChildren<Zensatra.JalnoRel.Components.Object>(true) is Zensatra.JalnoRel.Components.Object spawns)
            {
                var list = (System.Collections.IList)typeof(Zensatra.JalnoRel.Components.Object).GetField("objectSpawns", Fields).GetValue(spawns);
                foreach (var id in new[] { "clock", "whiteboard", "webwhiteboard" })
                {
                    var entry = Activator.CreateInstance(list.GetType().GetGenericArguments()[0]);
                    var spawner = (SpawnObject)Placeholders.Child(spawns.gameObject, typeof(SpawnObject), id);
                    spawner.ObjectToSpawn = Templates[id];
                    entry.GetType().GetField("id").SetValue(entry, id);
                    entry.GetType().GetField("spawner").SetValue(entry, spawner);
                    list.Add(entry);
                }
                Set(prefab.GetComponentInChildren<Note>(true), "NotePrefab", Templates["note"].GetComponent<TextAnnotationAsset>());
                Set(prefab.GetComponentInChildren<TeamFile>(true), "ModelRootPrefab", Templates["model"]);
                Set(prefab.GetComponentInChildren<TeamFile>(true), "ImageAssetPrefab", Templates["image"].GetComponent<ImageAsset>());
            }
            if (prefab.GetComponent<Zensatra.JalnoRel.UI.Tablet>() is Zensatra.JalnoRel.UI.Tablet tablet)
            {
                var tools = (List<Zensatra.JalnoRel.UI.Tablet.TabletToolInfo>)typeof(Zensatra.JalnoRel.UI.Tablet).GetField("tools", Fields).GetValue(tablet);
                var marker = (Drawing)Placeholders.Prefab(typeof(Drawing)).GetComponent<Drawing>();
                marker.LinePrefab = Templates["line"].GetComponent<DrawingLine>();
                foreach (VRTool tool in new VRTool[] { marker, Placeholders.Prefab(typeof(Drawing2D)).GetComponent<Drawing2D>() })
                    tools.Add(new Zensatra.JalnoRel.UI.Tablet.TabletToolInfo { prefab = tool, spawn = new GameObject(tool.Name).transform });
                foreach (var t in tools) t.spawn.SetParent(prefab.transform, false);
            }
        }
    }
}
