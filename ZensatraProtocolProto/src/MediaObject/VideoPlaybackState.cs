/*
 * Declares the video playback state enumeration and a static holder whose constructor decodes the
 * embedded descriptor bytes once and binds the enum to that descriptor for reflection.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zensatra.Protocol.Proto.MediaObject {

  #region Enums
  /// <summary>
  /// Playing holds the zero value, so a message that never sets the state decodes as playing rather
  /// than paused.
  /// </summary>
  public enum VideoPlaybackState {
    [pbr::OriginalName("PLAYING")] Playing = 0,
    [pbr::OriginalName("PAUSED")] Paused = 1,
  }

  #endregion

}

#endregion Designer generated code

// Reflection class that protoc writes for this schema, so that other schemas can import it.
#region Designer generated code
namespace Zensatra.Protocol.Proto.MediaObject {

  /// <summary>Holder for reflection information generated from MediaObject/VideoPlaybackState.proto</summary>
  public static partial class VideoPlaybackStateReflection {

    #region Descriptor
    /// <summary>File descriptor for MediaObject/VideoPlaybackState.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static VideoPlaybackStateReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiRNZWRpYU9iamVjdC9WaWRlb1BsYXliYWNrU3RhdGUucHJvdG8SHnplbnNh",
            "dHJhLnByb3RvY29sLm1lZGlhX29iamVjdCotChJWaWRlb1BsYXliYWNrU3Rh",
            "dGUSCwoHUExBWUlORxAAEgoKBlBBVVNFRBABQiaqAiNaZW5zYXRyYS5Qcm90",
            "b2NvbC5Qcm90by5NZWRpYU9iamVjdGIGcHJvdG8z"));
      // The enum has no imports and is bound to the descriptor's only enum by position.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zensatra.Protocol.Proto.MediaObject.VideoPlaybackState), }, null, null));
    }
    #endregion

  }

}

#endregion Designer generated code
