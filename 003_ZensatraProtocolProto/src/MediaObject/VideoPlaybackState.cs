#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zensatra.Protocol.Proto.MediaObject {

  #region Enums
  public enum VideoPlaybackState {
    /// <summary>
    /// Playing is zero, so a message that omits the state decodes as playing, not paused.
    /// </summary>
    [pbr::OriginalName("PLAYING")] Playing = 0,
    [pbr::OriginalName("PAUSED")] Paused = 1,
  }

  #endregion

}

#endregion Designer generated code
