#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zensatra.Protocol.Proto {

  #region Enums
  /// <summary>
  /// An unset trigger type reads as Empty, which is distinct from every typed value kind below.
  /// </summary>
  public enum TriggerType {
    [pbr::OriginalName("EMPTY")] Empty = 0,
    /// <summary>
    ///  'Boolean'
    /// </summary>
    [pbr::OriginalName("BOOL")] Bool = 1,
    /// <summary>
    /// INT - 32 bit integer
    /// </summary>
    [pbr::OriginalName("INT")] Int = 2,
    /// <summary>
    ///  'Float' Single Floating point
    /// </summary>
    [pbr::OriginalName("FLOAT")] Float = 3,
    /// <summary>
    /// STRING - UTF-8 Encoded Character String
    /// </summary>
    [pbr::OriginalName("STRING")] String = 4,
  }

  /// <summary>
  /// The members form a three-by-three grid in row-major order, so value = row * 3 + column; for
  /// example, bottom (row 2) right (column 2) gives 2 * 3 + 2 = 8. An unset field reads as
  /// top-left.
  /// </summary>
  public enum NoteAlignment {
    [pbr::OriginalName("NA_TOPLEFT")] NaTopleft = 0,
    [pbr::OriginalName("NA_TOP")] NaTop = 1,
    [pbr::OriginalName("NA_TOPRIGHT")] NaTopright = 2,
    [pbr::OriginalName("NA_LEFT")] NaLeft = 3,
    [pbr::OriginalName("NA_CENTER")] NaCenter = 4,
    [pbr::OriginalName("NA_RIGHT")] NaRight = 5,
    [pbr::OriginalName("NA_BOTTOMLEFT")] NaBottomleft = 6,
    [pbr::OriginalName("NA_BOTTOM")] NaBottom = 7,
    [pbr::OriginalName("NA_BOTTOMRIGHT")] NaBottomright = 8,
  }

  /// <summary>
  /// Font Types
  /// </summary>
  public enum NoteFont {
    /// <summary>
    /// Sans-serif is the zero value and so applies whenever the font is left unset.
    /// </summary>
    [pbr::OriginalName("NF_SANSSERIF")] NfSansserif = 0,
    [pbr::OriginalName("NF_SERIF")] NfSerif = 1,
    [pbr::OriginalName("NF_HANDWRITTEN")] NfHandwritten = 2,
  }

  /// <summary>
  /// This is not a flags enum: Bold (1) and Italic (2) are separate choices, and their combination,
  /// 3, has no named member.
  /// </summary>
  public enum NoteStyle {
    [pbr::OriginalName("NS_NONE")] NsNone = 0,
    [pbr::OriginalName("NS_BOLD")] NsBold = 1,
    [pbr::OriginalName("NS_ITALIC")] NsItalic = 2,
  }

  #endregion

}

#endregion Designer generated code

// Reflection class that protoc writes for this schema, so that other schemas can import it.
#region Designer generated code
namespace Zensatra.Protocol.Proto {

  /// <summary>Holder for reflection information generated from net.proto</summary>
  public static partial class NetReflection {

    #region Descriptor
    /// <summary>File descriptor for net.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static NetReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgluZXQucHJvdG8SEXplbnNhdHJhLnByb3RvY29sKkIKC1RyaWdnZXJUeXBl",
            "EgkKBUVNUFRZEAASCAoEQk9PTBABEgcKA0lOVBACEgkKBUZMT0FUEAMSCgoG",
            "U1RSSU5HEAQqnAEKDU5vdGVBbGlnbm1lbnQSDgoKTkFfVE9QTEVGVBAAEgoK",
            "Bk5BX1RPUBABEg8KC05BX1RPUFJJR0hUEAISCwoHTkFfTEVGVBADEg0KCU5B",
            "X0NFTlRFUhAEEgwKCE5BX1JJR0hUEAUSEQoNTkFfQk9UVE9NTEVGVBAGEg0K",
            "CU5BX0JPVFRPTRAHEhIKDk5BX0JPVFRPTVJJR0hUEAgqPgoITm90ZUZvbnQS",
            "EAoMTkZfU0FOU1NFUklGEAASDAoITkZfU0VSSUYQARISCg5ORl9IQU5EV1JJ",
            "VFRFThACKjQKCU5vdGVTdHlsZRILCgdOU19OT05FEAASCwoHTlNfQk9MRBAB",
            "Eg0KCU5TX0lUQUxJQxACQhqqAhdaZW5zYXRyYS5Qcm90b2NvbC5Qcm90b2IG",
            "cHJvdG8z"));
      // The four typeof entries must follow the order in which the schema declares the enums,
      // because binding goes by position.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zensatra.Protocol.Proto.TriggerType), typeof(global::Zensatra.Protocol.Proto.NoteAlignment), typeof(global::Zensatra.Protocol.Proto.NoteFont), typeof(global::Zensatra.Protocol.Proto.NoteStyle), }, null, null));
    }
    #endregion

  }

}

#endregion Designer generated code
