// Blank placeholder of the VR sub-platform's rig (the desktop platform's VR part, saved inactive
// until VR mode turns it on), in its prefab's layout: the rig (VRInput, with VRUI) holds its root
// following the headset across the floor (VRRoot, with the waist pivot), the head (XRTransform,
// the event camera), the spawn point (with the tablet pivot in front of the head), and a controller
// per hand following its node (XRTransform, XRController, XRRayInteractor, SteamVR controller events
// reading the stand-in's controls by name, the manipulator with its default ray origin, the hand);
// the right controller holds the Navigation (a controller's events read the stick without its hand,
// so one Navigation a hand would turn twice a push). The VR tools (VRTools) hold each hand's default tool
// (a template: DefaultTool with its line and reticle) and a pointer tool one can grab (Pointing with
// its GrabbableVRTool, grab collider and model).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using Valve.VR;
using Zensatra.Input;
using Zensatra.Tools;
using static Player.Placeholders;

namespace Player
{
    static class VRPlaceholders
    {
        public static void Fill(GameObject vr)
        {
            vr.SetActive(false);
            var rig = Part(vr, "VRInput");
            var input = rig.AddComponent<VRInput>();
            var root = Part(rig, "Root");
            var head = Part(rig, "Head");
            head.AddComponent<XRTransform>().Node = XRNode.Head;
            root.AddComponent<VRRoot>().HMD = head.transform;
            var spawn = Part(rig, "Spawn");
            var ui = rig.AddComponent<Zensatra.UI.VR.VRUI>();
            Set(ui, "eventCamera", head.AddComponent<Camera>());
            Set(ui, "hmd", head.transform);
            Set(ui, "spawn", spawn.transform);
            Set(ui, "tabletPivot", Part(spawn, "TabletPivot", new Vector3(0, -0.3f, 0.5f)).transform);
            Set(ui, "waistPivot", Part(root, "WaistPivot", new Vector3(0, 1, 0)).transform);
            Set(input, "root", root.transform);
            Set(input, "head", head.transform);

            foreach (var (side, node, id) in new[] { ("Left", XRNode.LeftHand, 0), ("Right", XRNode.RightHand, 1) })
            {
                var controller = Part(rig, side + "Controller");
                controller.AddComponent<XRTransform>().Node = node;
                controller.AddComponent<XRController>().controllerNode = node;
                var events = controller.AddComponent<SteamVRControllerEvents>();
                Set(events, "inputSource", id == 0 ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand);
                events.TriggerName = "Trigger";
                Set(events, "gripName", "Grip");
                Set(events, "gripType", SteamVRControllerEvents.Type.Axis);
                Set(events, "thumbName", "Primary2DAxisClick");
                Set(events, "StickPadAxesName", "Primary2DAxis");
                var manipulator = controller.AddComponent<Manipulator>();
                Set(manipulator, "id", id);
                Set(manipulator, "defaultRayOrigin", Part(controller, "RayOrigin").transform);
                Set(input, side + "Controller", controller.GetComponent<XRController>());
                Set(input, side.ToLower() + "ControllerInteractor", controller.AddComponent<XRRayInteractor>());
                Set(input, side.ToLower() + "ControllerEvents", events);
                Set(input, side.ToLower() + "Hand", Part(controller, side + "Hand").transform);
                if (id == 1) Set(Part(controller, "Navigation").AddComponent<Zensatra.Tools.VR.Navigation>(), "bodyPart", Zensatra.Protocol.Proto.Avatar.BodyPart.RightHand);
            }

            var tools = Part(rig, "VRTools").AddComponent<VRTools>();
            var template = Placeholders.Prefab(typeof(DefaultTool)).GetComponent<DefaultTool>();
            template.GetComponent<LineRenderer>().sharedMaterials = new[] { new Material((Shader)null) };
            ((Transform)Get(template, "reticle")).gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) };
            Set(tools, "defaultToolPrefab", template);
            foreach (var side in new[] { "Left", "Right" })
            {
                var controller = rig.transform.Find(side + "Controller").gameObject;
                Set(tools, side + "Controller", controller);
                Set(tools, side.ToLower() + "Manipulator", controller.GetComponent<Manipulator>());
            }
            var pointer = Part(tools.gameObject, "Pointer");
            var pointing = pointer.AddComponent<Pointing>();
            pointing.Type = Zensatra.Protocol.Proto.Avatar.ToolType.Pointer;
            Set(pointing, "model", Part(pointer, "Model"));
            Set(pointing, "grabColliders", new List<Collider> { pointer.AddComponent<BoxCollider>() });
            Set(pointer.AddComponent<Zensatra.UI.GrabbableVRTool>(), "tool", pointing);
        }

        static GameObject Part(GameObject parent, string name, Vector3 position = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            return go;
        }
    }
}
