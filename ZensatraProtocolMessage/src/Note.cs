/*
 * Names the note messages: a request, response and update trio, plus an edit exchange of request,
 * response and end.
 */
using Google.Protobuf.WellKnownTypes;
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Note {
    /// <summary>
    /// Unlike most groups here, each note name has its own payload type, so the generic argument
    /// alone tells these messages apart.
    /// </summary>
    public static readonly MessageName<NoteRequest> Request      = new MessageName<NoteRequest>("Note.Request");
    public static readonly MessageName<NoteResponse> Response    = new MessageName<NoteResponse>("Note.Response");
    public static readonly MessageName<NoteUpdate> Update        = new MessageName<NoteUpdate>("Note.Update");

    public static readonly MessageName<NoteEditRequest> EditRequest   = new MessageName<NoteEditRequest>("Note.EditRequest");
    public static readonly MessageName<NoteEditResponse> EditResponse = new MessageName<NoteEditResponse>("Note.EditResponse");
    public static readonly MessageName<NoteEditEnd> EditEnd           = new MessageName<NoteEditEnd>("Note.EditEnd");
  }
}
