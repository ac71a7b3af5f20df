#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zensatra.Protocol.Proto.Avatar {

  #region Enums
  public enum ModelType {
    /// <summary>
    /// An avatar whose model type is unset decodes as an asset bundle.
    /// </summary>
    [pbr::OriginalName("ASSETBUNDLE")] Assetbundle = 0,
    [pbr::OriginalName("BLUEPRINT")] Blueprint = 1,
  }

  public enum EventType {
    /// <summary>
    /// Transform is zero, so an event with no type set is read as a transform.
    /// </summary>
    [pbr::OriginalName("TRANSFORM")] Transform = 0,
    [pbr::OriginalName("VISIBILITY")] Visibility = 1,
    [pbr::OriginalName("AUDIOPACKET")] Audiopacket = 2,
    /// <summary>
    /// Besides body movement, handgestures are a special case, as such has
    /// been given their own type. This could be extended to action events.
    /// </summary>
    [pbr::OriginalName("HANDGESTURE")] Handgesture = 3,
    /// <summary>
    /// Annotations for identity provider
    /// </summary>
    [pbr::OriginalName("IDENTITY")] Identity = 4,
    /// <summary>
    /// Numbers here are the wire form; keep existing values fixed and append new event kinds after
    /// Tool.
    /// </summary>
    [pbr::OriginalName("TOOL")] Tool = 5,
  }

  /// <summary>
  /// Tool mutation messages (modify asset or color)
  /// </summary>
  public enum ModelMutationType {
    /// <summary>
    /// Color is the default, so a mutation with no type set is treated as a color change.
    /// </summary>
    [pbr::OriginalName("COLOR")] Color = 0,
    [pbr::OriginalName("ASSET")] Asset = 1,
  }

  public enum ToolType {
    /// <summary>
    /// Zero means no tool is held when the field is absent.
    /// </summary>
    [pbr::OriginalName("NONE")] None = 0,
    [pbr::OriginalName("DRAW")] Draw = 1,
    [pbr::OriginalName("TELEPORT")] Teleport = 2,
    [pbr::OriginalName("CAMERA")] Camera = 3,
    [pbr::OriginalName("DRAW2D")] Draw2D = 4,
    [pbr::OriginalName("POINTER")] Pointer = 5,
  }

  public enum ToolEventType {
    /// <summary>
    /// An unset tool event decodes as Show.
    /// </summary>
    [pbr::OriginalName("SHOW")] Show = 0,
    [pbr::OriginalName("HIDE")] Hide = 1,
    [pbr::OriginalName("UPDATE")] Update = 2,
  }

  public enum BodyPart {
    /// <summary>
    /// Root is the default body part when none is given.
    /// </summary>
    [pbr::OriginalName("ROOT")] Root = 0,
    [pbr::OriginalName("HEAD")] Head = 1,
    [pbr::OriginalName("LEFT_HAND")] LeftHand = 2,
    [pbr::OriginalName("RIGHT_HAND")] RightHand = 3,
  }

  #endregion

}

#endregion Designer generated code
