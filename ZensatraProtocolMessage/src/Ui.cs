/*
 * Names the one UI message, setting VR menu visibility through a VrMenuVisibility payload.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Ui {
    public static readonly MessageName<VrMenuVisibility> SetVRMenuVisibility = new MessageName<VrMenuVisibility>("Ui.SetVRMenuVisibility");
  }
}
