// Blank placeholder for the avatar art that is not written: one avatar base (a prefab of empty
// objects named as its paths say, with the Avatar, body part, LODGroup, hand definition, VRIK,
// transform and visibility behaviour components, an Animator, on the head the voice, SALSA lip
// sync, identity, name tag and eye components, on each hand a laser pointer, the tool visualisation, a fingertip and a grab volume, and no meshes), its asset list, the v2 template holding it, and one default preset
// of that base (Resources/Avatars/Configurator/DefaultAvatars). AvatarFactory's prefab gets the
// template; AvatarGestureSystem's prefab gets a gesture list with a director template per gesture
// and an empty list of VR heuristics, the avatars' manager its personal space bubble's settings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zensatra.Avatars;
using Zensatra.Avatars.Gestures;
using Zensatra.Audio;
using Zensatra.Avatars.Behaviours;
using Avatar = Zensatra.Avatars.Avatar;
using BodyPart = Zensatra.Protocol.Proto.Avatar.BodyPart;

namespace Player
{
    static class AvatarPlaceholders
    {
        static AvatarTemplateV2 template;
        static DefaultAvatars defaults;

        static AvatarTemplateV2 Template()
        {
            if (template != null) return template;
            var root = new GameObject("AvatarPlaceholders");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);

            var avatar = new GameObject("PlaceholderAvatarBase");
            avatar.transform.SetParent(root.transform, false);
            avatar.AddComponent<Avatar>();
            avatar.AddComponent<AvatarBodyPart>().Type = BodyPart.Root;
            avatar.AddComponent<Zensatra.Avatars.Behaviours.TransformBehaviour>();
            avatar.AddComponent<VisilibityBehaviour>();
            avatar.AddComponent<RootMotion.FinalIK.VRIK>();
            var animator = avatar.AddComponent<Animator>();
            var lods = new LODGroup[System.Enum.GetValues(typeof(BodyPart)).Length];
            lods[(int)BodyPart.Root] = avatar.AddComponent<LODGroup>();
            new GameObject("Hips").transform.SetParent(avatar.transform, false);
            foreach (var part in new[] { BodyPart.Head, BodyPart.LeftHand, BodyPart.RightHand, BodyPart.Tool, BodyPart.Undefined })
            {
                var go = new GameObject(part.ToString());
                go.transform.SetParent(avatar.transform, false);
                go.AddComponent<AvatarBodyPart>().Type = part;
                go.AddComponent<Zensatra.Avatars.Behaviours.TransformBehaviour>();
                go.AddComponent<VisilibityBehaviour>();
                lods[(int)part] = go.AddComponent<LODGroup>();
                if (part == BodyPart.LeftHand || part == BodyPart.RightHand) Hand(go);
                if (part == BodyPart.Head) Head(go, animator);
            }
            // The base carries its runtime data with a LODGroup for every body part.
            avatar.AddComponent<AvatarRuntimeUtil>().LODGroups = lods;

            var baseAsset = ScriptableObject.CreateInstance<AvatarConfiguratorBase>();
            baseAsset.name = "PlaceholderBase";
            baseAsset.DisplayName = "Placeholder";
            baseAsset.Type = "Base";
            baseAsset.BasePrefab = avatar;
            baseAsset.RootJoint = "Hips";
            baseAsset.Head = "Head";
            baseAsset.LeftHand = "LeftHand";
            baseAsset.RightHand = "RightHand";
            baseAsset.Valid = true;

            var list = ScriptableObject.CreateInstance<AvatarAssetList>();
            list.name = "PlaceholderAssetList";
            list.Bases = new[] { baseAsset };

            template = ScriptableObject.CreateInstance<AvatarTemplateV2>();
            template.name = "PlaceholderTemplateV2";
            template.AssetList = list;
            return template;
        }

        // The head plays the voice and drives the SALSA mouth by it, holds the nickname, the name
        // tag (its lag tag hidden) and the eyes, which steer two Animator floats.
        static void Head(GameObject head, Animator animator)
        {
            var voice = head.AddComponent<VoiceBehaviour>();
            voice.AudioSource = head.AddComponent<QueuedAudioSource>();
            var lipSync = head.AddComponent<SalsaLipSync>();
            lipSync.Voice = voice;
            lipSync.Salsa = head.AddComponent<CrazyMinnow.SALSA.Salsa3D>();
            var tag = Child(head, "NameTag").AddComponent<NameTagBehaviour>();
            tag.NormalNametag = Child(tag.gameObject, "Normal");
            tag.LagNametag = Child(tag.gameObject, "Lag");
            tag.LagNametag.SetActive(false);
            var field = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(NameTagBehaviour).GetField("nametagImages", field).SetValue(tag, new[] { tag.NormalNametag.AddComponent<UnityEngine.UI.Image>() });
            typeof(NameTagBehaviour).GetField("normalColor", field).SetValue(tag, Color.white);
            typeof(NameTagBehaviour).GetField("speakingColor", field).SetValue(tag, Color.green);
            head.AddComponent<IdentityBehaviour>().NicknameLabel = Child(tag.NormalNametag, "Nickname").AddComponent<TMPro.TextMeshProUGUI>();
            var eyes = head.AddComponent<AnimatorEyeMovement>();
            eyes.Head = head.GetComponent<AvatarBodyPart>();
            eyes.Animator = animator;
            eyes.HorizontalFloat = "EyesHorizontal";
            eyes.VerticalFloat = "EyesVertical";
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // A hand's definition names its palm and knuckle (empty children); the hand holds a hidden
        // laser pointer (its own renderer, and the beam's renderer under the base it stretches), the
        // tool visualisation showing the others' tools, the fingertip and the grab volume of the VR tools.
        static void Hand(GameObject hand)
        {
            var field = typeof(AvatarHandDefinition).GetField("definitions", BindingFlags.Instance | BindingFlags.NonPublic);
            var definitions = (IList)field.GetValue(hand.AddComponent<AvatarHandDefinition>());
            var entry = field.FieldType.GetGenericArguments()[0];
            foreach (var part in new[] { AvatarHandDefinition.HandPart.Palm, AvatarHandDefinition.HandPart.Knuckle })
            {
                var t = new GameObject(part.ToString()).transform;
                t.SetParent(hand.transform, false);
                var d = System.Activator.CreateInstance(entry);
                entry.GetField("part").SetValue(d, part);
                entry.GetField("transform").SetValue(d, t);
                definitions.Add(d);
            }
            var pointer = Child(hand, "LaserPointer").AddComponent<Zensatra.Avatars.Tools.LaserPointing>();
            pointer.ToolRenderer = pointer.gameObject.AddComponent<MeshRenderer>();
            pointer.LaserBaseTransform = Child(pointer.gameObject, "LaserBase").transform;
            pointer.LaserRenderer = Child(pointer.LaserBaseTransform.gameObject, "Laser").AddComponent<MeshRenderer>();
            pointer.gameObject.SetActive(false);
            hand.AddComponent<ToolVisualizationBehaviour>();
            Child(hand, "FingerTip").AddComponent<FingerTip>();
            Child(hand, "GrabVolume").AddComponent<BoxCollider>().gameObject.AddComponent<Zensatra.Tools.GrabVolume>();
        }

        // The gestures the code names (the KBAM hotkeys), each a cancelable gesture whose director
        // plays a two-second timeline (one hand gesture clip, unbound: the art is blank) and ends.
        public static void Fill(Zensatra.Systems.Avatar.AvatarGestureSystem system)
        {
            var root = Template().AssetList.Bases[0].BasePrefab.transform.parent.gameObject;
            var field = BindingFlags.Instance | BindingFlags.NonPublic;
            var list = ScriptableObject.CreateInstance<AvatarGestureList>();
            list.GestureAssets = new[] { "OfferHandshakeR", "OfferHighFiveR", "OfferFistBumpR", "Applause", "OkSign", "ThumbUp" }.Select(name =>
            {
                var go = Child(root, name + "Director");
                var playable = go.AddComponent<UnityEngine.Playables.PlayableDirector>();
                var timeline = ScriptableObject.CreateInstance<UnityEngine.Timeline.TimelineAsset>();
                timeline.CreateTrack<Zensatra.Avatars.Gestures.Timeline.HandGestureTrack>().CreateClip<Zensatra.Avatars.Gestures.Timeline.HandGestureClip>().duration = 2;
                playable.playableAsset = timeline;
                playable.extrapolationMode = UnityEngine.Playables.DirectorWrapMode.None;
                var director = go.AddComponent<AvatarGestureDirector>();
                typeof(AvatarGestureDirector).GetField("director", field).SetValue(director, playable);
                typeof(AvatarGestureDirector).GetField("bindings", field).SetValue(director, new AvatarGestureDirector.PrefabBinding[0]);
                var asset = ScriptableObject.CreateInstance<AvatarGestureAsset>();
                asset.name = name;
                typeof(AvatarGestureAsset).GetField("directorPrefab", field).SetValue(asset, director);
                typeof(AvatarGestureAsset).GetField("flags", field).SetValue(asset, AvatarGestureFlags.Cancelable);
                return asset;
            }).ToArray();
            typeof(Zensatra.Systems.Avatar.AvatarGestureSystem).GetField("gestureList", field).SetValue(system, list);
            // The heuristics run in VR while no gesture plays: an empty list.
            var heuristics = ScriptableObject.CreateInstance<Zensatra.Avatars.Gestures.Heuristics.HeuristicList>();
            typeof(Zensatra.Avatars.Gestures.Heuristics.AvatarGestureHeuristic).GetField("responseAssets", field).SetValue(heuristics, new AvatarGestureAsset[0]);
            typeof(Zensatra.Systems.Avatar.AvatarGestureSystem).GetField("vrHeuristic", field).SetValue(system, heuristics);
        }

        // The personal space bubble on the avatars' manager (its ring looks it up there): off until
        // turned on, its radii for small, medium and large, and its ring's template.
        public static void Fill(PersonalSpaceProtection bubble)
        {
            bubble.enabled = false;
            bubble.SizeOptions = new[] { 1f, 1.5f, 2f };
            bubble.PsPVisualsPrefab = Placeholders.Prefab(typeof(PersonalSpaceVisualisation));
        }

        public static void Fill(AvatarFactory factory) =>
            typeof(AvatarFactory).GetField("templates", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(factory,
                new List<AvatarFactory.BlueprintTemplate> { new AvatarFactory.BlueprintTemplate { Type = AvatarFactory.BlueprintType.v2, Template = Template() } });

        public static DefaultAvatars Defaults()
        {
            if (defaults != null) return defaults;
            var preset = ScriptableObject.CreateInstance<AvatarConfiguratorPreset>();
            preset.name = "PlaceholderPreset";
            preset.Configuration = new AvatarConfiguration
            {
                PresetName = "Placeholder",
                ConfigVersion = 2,
                Base = new AvatarConfiguration.AvatarConfigAsset { Type = "Base", AssetName = Template().AssetList.Bases[0].name },
                Assets = new AvatarConfiguration.AvatarConfigAsset[0],
                Colors = new AvatarConfiguration.AvatarConfigColor[0],
                ShapeJoints = new AvatarConfiguration.AvatarConfigShapeJoint[0],
                BlendShapes = new AvatarConfiguration.AvatarConfigBlendShape[0]
            };
            defaults = ScriptableObject.CreateInstance<DefaultAvatars>();
            defaults.name = "DefaultAvatars";
            defaults.DefaultPresets = new[] { preset };
            return defaults;
        }
    }
}
