/*
 * Declares the avatar schema's enumerations and a static holder that builds the schema's file
 * descriptor from embedded bytes and binds each C# enum to its entry in that descriptor. The
 * OriginalName attributes tie each member to its schema spelling, which protobuf reflection and
 * JSON name lookups use. The static constructor runs once, before Descriptor is first read, so the
 * descriptor is ready by the time the getter returns it.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zensatra.Protocol.Proto.Avatar {

  #region Enums
  /// <summary>
  /// Proto3 reads an unset enum field as zero, so a missing model type decodes as Assetbundle.
  /// </summary>
  public enum ModelType {
    [pbr::OriginalName("ASSETBUNDLE")] Assetbundle = 0,
    [pbr::OriginalName("BLUEPRINT")] Blueprint = 1,
  }

  /// <summary>
  /// The numbers are the wire values, running from 0 to 13 with no gaps. Renumbering a member
  /// changes how already encoded events decode, and an unset field reads as Transform.
  /// </summary>
  public enum EventType {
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
    [pbr::OriginalName("TOOL")] Tool = 5,
    [pbr::OriginalName("STATEFUL")] Stateful = 6,
    [pbr::OriginalName("TEMPORAL")] Temporal = 7,
    [pbr::OriginalName("CONTINUOUS")] Continuous = 8,
    [pbr::OriginalName("TRIGGER")] Trigger = 9,
    [pbr::OriginalName("SELECTOR")] Selector = 10,
    [pbr::OriginalName("CONTROLLER_EMOJI")] ControllerEmoji = 11,
    [pbr::OriginalName("FACE_EMOJI")] FaceEmoji = 12,
    [pbr::OriginalName("CONTROLLER_FLASHLIGHT")] ControllerFlashlight = 13,
  }

  /// <summary>
  /// Tool mutation messages (modify asset or color)
  /// </summary>
  public enum ModelMutationType {
    [pbr::OriginalName("COLOR")] Color = 0,
    [pbr::OriginalName("ASSET")] Asset = 1,
  }

  /// <summary>
  /// With None at zero, a message that leaves this field unset reports no tool rather than Draw.
  /// </summary>
  public enum ToolType {
    [pbr::OriginalName("NONE")] None = 0,
    [pbr::OriginalName("DRAW")] Draw = 1,
    [pbr::OriginalName("TELEPORT")] Teleport = 2,
    [pbr::OriginalName("CAMERA")] Camera = 3,
    [pbr::OriginalName("DRAW2D")] Draw2D = 4,
    [pbr::OriginalName("POINTER")] Pointer = 5,
  }

  /// <summary>
  /// An unset tool event decodes as Show, not Update, because Show holds the zero value.
  /// </summary>
  public enum ToolEventType {
    [pbr::OriginalName("SHOW")] Show = 0,
    [pbr::OriginalName("HIDE")] Hide = 1,
    [pbr::OriginalName("UPDATE")] Update = 2,
  }

  /// <summary>
  /// Undefined is 5, not 0, so an unset body part reads as Root; a sender that means "undefined"
  /// has to set it explicitly.
  /// </summary>
  public enum BodyPart {
    [pbr::OriginalName("ROOT")] Root = 0,
    [pbr::OriginalName("HEAD")] Head = 1,
    [pbr::OriginalName("LEFT_HAND")] LeftHand = 2,
    [pbr::OriginalName("RIGHT_HAND")] RightHand = 3,
    /// <summary>
    /// The schema spells this member BODY_PART_TOOL, and name-based parsing must use that spelling
    /// rather than the C# name.
    /// </summary>
    [pbr::OriginalName("BODY_PART_TOOL")] Tool = 4,
    [pbr::OriginalName("UNDEFINED")] Undefined = 5,
  }

  #endregion

}

#endregion Designer generated code

// Reflection class that protoc writes for this schema, so that other schemas can import it.
#region Designer generated code
namespace Zensatra.Protocol.Proto.Avatar {

  /// <summary>Holder for reflection information generated from Avatar/Avatar.proto</summary>
  public static partial class AvatarReflection {

    #region Descriptor
    /// <summary>File descriptor for Avatar/Avatar.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static AvatarReflection() {
      // The Base64 pieces are joined and then decoded into the serialized descriptor, so the text
      // has to stay byte-for-byte intact.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNBdmF0YXIvQXZhdGFyLnByb3RvEhh6ZW5zYXRyYS5wcm90b2NvbC5hdmF0",
            "YXIqKwoJTW9kZWxUeXBlEg8KC0FTU0VUQlVORExFEAASDQoJQkxVRVBSSU5U",
            "EAEq7AEKCUV2ZW50VHlwZRINCglUUkFOU0ZPUk0QABIOCgpWSVNJQklMSVRZ",
            "EAESDwoLQVVESU9QQUNLRVQQAhIPCgtIQU5ER0VTVFVSRRADEgwKCElERU5U",
            "SVRZEAQSCAoEVE9PTBAFEgwKCFNUQVRFRlVMEAYSDAoIVEVNUE9SQUwQBxIO",
            "CgpDT05USU5VT1VTEAgSCwoHVFJJR0dFUhAJEgwKCFNFTEVDVE9SEAoSFAoQ",
            "Q09OVFJPTExFUl9FTU9KSRALEg4KCkZBQ0VfRU1PSkkQDBIZChVDT05UUk9M",
            "TEVSX0ZMQVNITElHSFQQDSopChFNb2RlbE11dGF0aW9uVHlwZRIJCgVDT0xP",
            "UhAAEgkKBUFTU0VUEAEqUQoIVG9vbFR5cGUSCAoETk9ORRAAEggKBERSQVcQ",
            "ARIMCghURUxFUE9SVBACEgoKBkNBTUVSQRADEgoKBkRSQVcyRBAEEgsKB1BP",
            "SU5URVIQBSovCg1Ub29sRXZlbnRUeXBlEggKBFNIT1cQABIICgRISURFEAES",
            "CgoGVVBEQVRFEAIqYAoIQm9keVBhcnQSCAoEUk9PVBAAEggKBEhFQUQQARIN",
            "CglMRUZUX0hBTkQQAhIOCgpSSUdIVF9IQU5EEAMSEgoOQk9EWV9QQVJUX1RP",
            "T0wQBBINCglVTkRFRklORUQQBUIhqgIeWmVuc2F0cmEuUHJvdG9jb2wuUHJv",
            "dG8uQXZhdGFyYgZwcm90bzM="));
      // The empty array means this schema imports no other file. The enum types are matched to the
      // descriptor's enums by position, so the typeof list must keep the schema's order, and the
      // two nulls register no extensions or message types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zensatra.Protocol.Proto.Avatar.ModelType), typeof(global::Zensatra.Protocol.Proto.Avatar.EventType), typeof(global::Zensatra.Protocol.Proto.Avatar.ModelMutationType), typeof(global::Zensatra.Protocol.Proto.Avatar.ToolType), typeof(global::Zensatra.Protocol.Proto.Avatar.ToolEventType), typeof(global::Zensatra.Protocol.Proto.Avatar.BodyPart), }, null, null));
    }
    #endregion

  }

}

#endregion Designer generated code
