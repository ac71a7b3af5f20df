/*
 * Names the web view request, response and update messages, each bound to the Proto.WebView
 * payload, which is qualified because WebView alone refers to this class.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class WebView {
    public static readonly MessageName<Zensatra.Protocol.Proto.WebView> Request = new MessageName<Zensatra.Protocol.Proto.WebView>("WebView.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.WebView> Response = new MessageName<Zensatra.Protocol.Proto.WebView>("WebView.Response");
    public static readonly MessageName<Zensatra.Protocol.Proto.WebView> Update = new MessageName<Zensatra.Protocol.Proto.WebView>("WebView.Update");
  }
}
