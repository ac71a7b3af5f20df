/*
 * Names the object identity and authority messages as shared MessageName instances keyed by
 * "Object."-prefixed strings.
 */
using System;
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Object {
    public static readonly MessageName<ObjectIdentityRequest> IdentityRequest = new MessageName<ObjectIdentityRequest>("Object.IdentityRequest");
    public static readonly MessageName<ObjectIdentityResponse> IdentityResponse = new MessageName<ObjectIdentityResponse>("Object.IdentityResponse");

    public static readonly MessageName<ObjectAuthorityRequest> AuthorityRequest = new MessageName<ObjectAuthorityRequest>("Object.AuthorityRequest");
    /// <summary>
    /// The single reply carries one ObjectIdentity and the plural reply an ObjectIdentities; the
    /// field is spelled AuhtorityResponse while its string reads Object.AuthorityResponse.
    /// </summary>
    public static readonly MessageName<ObjectIdentity> AuhtorityResponse = new MessageName<ObjectIdentity>("Object.AuthorityResponse");
    public static readonly MessageName<ObjectIdentities> AuthoritiesResponse = new MessageName<ObjectIdentities>("Object.AuthoritiesResponse");
  }
}
