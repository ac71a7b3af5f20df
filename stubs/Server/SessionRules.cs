// Stands in for the session server's rules: the replies the client waits for, the state they come from, and the relaying.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
using M = Zensatra.Protocol.Message;
using Pres = Zensatra.Protocol.Proto.Presentation;

namespace Zensatra.StandInServer
{
    public sealed partial class SessionServer
    {
        readonly Dictionary<string, IMessage> properties = new Dictionary<string, IMessage>();
        readonly Dictionary<uint, uint> sceneInstances = new Dictionary<uint, uint>(), authority = new Dictionary<uint, uint>(), noteLocks = new Dictionary<uint, uint>();
        readonly HashSet<uint> lockedTransforms = new HashSet<uint>();
        readonly Dictionary<uint, Note> notes = new Dictionary<uint, Note>();
        readonly Dictionary<uint, Drawing> drawings = new Dictionary<uint, Drawing>();
        readonly Dictionary<uint, Drawing2D> canvases = new Dictionary<uint, Drawing2D>();
        readonly Dictionary<uint, DynamicObjectAddRequest> dynamicObjects = new Dictionary<uint, DynamicObjectAddRequest>();
        readonly Dictionary<string, Pres.Start> presentations = new Dictionary<string, Pres.Start>();
        readonly Dictionary<string, Trigger> triggers = new Dictionary<string, Trigger>();
        uint nextInstanceId = 1;

        void Register()
        {
            On(M.Client.AddRequest, (p, r, _) =>
            {
                p.Added = true;
                p.Mode = r.Mode;
                p.UserId = r.UserId;
                Console.WriteLine($"Session {space.Key}: client {p.Id} joined as '{r.UserId}'");
                ToAll(M.Client.AddResponse, new ClientAddResponse { Hash = r.Hash, ClientId = p.Id, Mode = r.Mode });
                To(p, M.Client.ListResponse, Roster());
            });
            On(M.Client.ListRequest, (p, _, _) => To(p, M.Client.ListResponse, Roster()));
            On(M.Client.RemoveRequest, (p, _, _) =>
            {
                ToAll(M.Client.RemoveResponse, new ClientIdentity { ClientId = p.Id, Mode = p.Mode });
                p.Added = false;
                ReleaseHoldings(p);
            });
            On(M.Client.PingTCP, (p, _, _) => { });
            On(M.Client.PingUDP, (p, _, _) => { });
            On(M.Client.UpdateMode, (p, u, m) => { p.Mode = u.Mode; Pass(p, m); });
            On(M.Scene.Request, (p, _, _) => To(p, M.Scene.Response, new SceneResponse { ClientId = p.Id, Name = space.SceneName ?? "", Url = space.SceneUrl ?? "" }));

            On(M.Object.IdentityRequest, (p, r, _) =>
            {
                // One scene object (SceneId) keeps one InstanceId for everyone; other objects get a new one.
                if (r.SceneId == 0 || !sceneInstances.TryGetValue(r.SceneId, out uint id))
                {
                    id = nextInstanceId++;
                    if (r.SceneId != 0) sceneInstances[r.SceneId] = id;
                }
                if (!authority.TryGetValue(id, out uint holder) || !peers.ContainsKey(holder)) authority[id] = holder = p.Id;
                To(p, M.Object.IdentityResponse, new ObjectIdentityResponse { ClientId = p.Id, Hash = r.Hash, InstanceId = id, AuthorityId = holder });
            });
            On(M.Object.AuthorityRequest, (p, r, _) =>
            {
                authority[r.InstanceId] = p.Id;
                ToAll(M.Object.AuhtorityResponse, new ObjectIdentity { InstanceId = r.InstanceId, AuthorityId = p.Id });
            });

            Property(M.Transform.Request, M.Transform.Response, M.Transform.Update, M.Transform.SetParent);
            Property(M.Asset.Request, M.Asset.Response, M.Asset.Update);
            Property(M.Material.Request, M.Material.Response, M.Material.Update);
            Property(M.Material.ColorRequest, M.Material.ColorResponse, M.Material.ColorUpdate);
            Property(M.Video.Request, M.Video.Response, M.Video.Update);
            Property(M.WebView.Request, M.WebView.Response, M.WebView.Update);
            On(M.Transform.Lock, (p, l, m) => { lockedTransforms.Add(l.InstanceId); Pass(p, m); });
            On(M.Transform.Unlock, (p, l, m) => { lockedTransforms.Remove(l.InstanceId); Pass(p, m); });

            On(M.Note.Update, (p, u, m) => { if (u.Note != null) notes[u.Note.InstanceId] = u.Note.Clone(); Pass(p, m); });
            On(M.Note.Request, (p, r, _) =>
            {
                if (!notes.TryGetValue(r.InstanceId, out var n)) return;
                n = n.Clone();
                n.LockId = noteLocks.TryGetValue(r.InstanceId, out uint l) ? l : 0;
                To(p, M.Note.Response, new NoteResponse { ClientId = p.Id, Note = n });
            });
            On(M.Note.EditRequest, (p, r, _) =>
            {
                if (!noteLocks.TryGetValue(r.InstanceId, out uint holder)) noteLocks[r.InstanceId] = holder = p.Id;
                ToAll(M.Note.EditResponse, new NoteEditResponse { InstanceId = r.InstanceId, LockId = holder });
            });
            On(M.Note.EditEnd, (p, e, m) =>
            {
                if (noteLocks.TryGetValue(e.InstanceId, out uint holder) && holder == p.Id) noteLocks.Remove(e.InstanceId);
                Pass(p, m);
            });

            On(M.Drawing.Start, (p, d, m) => { drawings[d.InstanceId] = d.Clone(); Pass(p, m); });
            On(M.Drawing.Update, (p, u, m) => { if (drawings.TryGetValue(u.InstanceId, out var d) && u.Point != null) d.Points.Add(u.Point); Pass(p, m); });
            On(M.Drawing.SetColor, (p, c, m) => { if (drawings.TryGetValue(c.InstanceId, out var d)) d.Color = c.Color; Pass(p, m); });
            On(M.Drawing.Stop, (p, s, m) => { if (drawings.TryGetValue(s.InstanceId, out var d)) d.Ended = true; Pass(p, m); });
            On(M.Drawing.DataRequest, (p, r, _) =>
            {
                if (drawings.TryGetValue(r.InstanceId, out var d)) To(p, M.Drawing.DataResponse, new DrawingResponse { ClientId = p.Id, Drawing = d });
            });
            On(M.Drawing2D.AddStroke, (p, s, m) => { Canvas(s.InstanceId).Strokes.Add(s); Pass(p, m); });
            On(M.Drawing2D.Clear, (p, c, m) => { Canvas(c.InstanceId).Strokes.Clear(); Pass(p, m); });
            On(M.Drawing2D.Request, (p, r, _) =>
            {
                var reply = Canvas(r.InstanceId).Clone();
                reply.ClientId = p.Id;
                To(p, M.Drawing2D.Response, reply);
            });

            On(M.DynamicObject.AddRequest, (p, r, _) =>
            {
                var o = r.Clone();
                o.ClientId = p.Id;
                // The client adds every object as Owner and shares it with all (its strokes' and notes' updates go to
                // everyone; nothing calls SetPublic): an added object is everyone's until a VisibilityRequest (SetPrivate) hides it.
                o.Visibility = DynamicObjectVisibility.Visible;
                dynamicObjects[o.InstanceId] = o;
                AnnounceObject(o);
            });
            On(M.DynamicObject.RemoveRequest, (p, r, _) =>
            {
                dynamicObjects.Remove(r.InstanceId);
                ToAll(M.DynamicObject.RemoveResponse, new DynamicObjectRemoveResponse { InstanceId = r.InstanceId });
            });
            On(M.DynamicObject.VisibilityRequest, (p, r, _) =>
            {
                if (!dynamicObjects.TryGetValue(r.InstanceId, out var o) || o.Visibility == r.Visibility) return;
                o.Visibility = r.Visibility;
                if (o.Visibility == DynamicObjectVisibility.Visible) AnnounceObject(o);
                else
                    foreach (var other in Members.Where(x => x.Id != o.ClientId))
                        To(other, M.DynamicObject.RemoveResponse, new DynamicObjectRemoveResponse { InstanceId = o.InstanceId });
            });
            On(M.DynamicObject.ListRequest, (p, _, _) =>
            {
                var list = new DynamicObjects { ClientId = p.Id };
                list.DynamicObjects_.AddRange(dynamicObjects.Values.Where(o => o.Visibility == DynamicObjectVisibility.Visible || o.ClientId == p.Id).Select(o => AsObject(o, p.Id)));
                To(p, M.DynamicObject.ListResponse, list);
            });

            On(M.Presentation.Start, (p, s, m) => { presentations[s.PresentationId] = s.Clone(); Pass(p, m); });
            On(M.Presentation.Update, (p, u, m) => { if (presentations.TryGetValue(u.PresentationId, out var s)) s.State = u.State; Pass(p, m); });
            On(M.Presentation.Stop, (p, s, m) => { presentations.Remove(s.PresentationId); Pass(p, m); });
            On(M.Presentation.Request, (p, _, _) =>
            {
                foreach (var s in presentations.Values) To(p, M.Presentation.Response, new Pres.Response { ClientId = p.Id, Start = s });
            });

            // The sender of Trigger.Invoke waits for its own echo.
            On(M.Trigger.Invoke, (p, t, m) => { triggers[t.Name] = t.Clone(); Pass(p, m, true); });
            On(M.Trigger.Request, (p, r, _) => { if (triggers.TryGetValue(r.Name, out var t)) To(p, M.Trigger.Invoke, t); });

            // The sender of Avatar.SetModel gets its model echoed too (LocalAvatar.SetModel compares the echo with its avatar's),
            // and is asked for its head's identity event (the nickname; a model carries other events only) for the others'
            // new avatar of it.
            On(M.Avatar.SetModel, (p, _, m) =>
            {
                Pass(p, m, true);
                To(p, M.Avatar.GetEvent, new Zensatra.Protocol.Proto.Avatar.GetEvent { ClientId = p.Id, Type = Zensatra.Protocol.Proto.Avatar.EventType.Identity, BodyPart = Zensatra.Protocol.Proto.Avatar.BodyPart.Head });
            });
            Addressed(M.Avatar.GetModel);
            Addressed(M.Input.SetPosition);
            Addressed(M.Input.SetRotation);
            Addressed(M.Ui.SetVRMenuVisibility);
        }

        ClientIdentities Roster()
        {
            var r = new ClientIdentities();
            r.ClientIdentities_.AddRange(Members.Select(m => new ClientIdentity { ClientId = m.Id, Mode = m.Mode }));
            return r;
        }

        // Request answers with the last state stored (or the requester's own value, which becomes the state); updates store and relay.
        void Property<T>(MessageName<T> request, MessageName<T> response, params MessageName<T>[] updates) where T : IMessage<T>, new()
        {
            var d = new T().Descriptor;
            var instance = Field(d, "InstanceId").Accessor;
            var client = ClientIdField(d).Accessor;
            var lockField = d.Fields.InDeclarationOrder().FirstOrDefault(f => f.PropertyName == "Lock")?.Accessor;
            string Key(T m) => request.Name + "/" + instance.GetValue(m);
            On(request, (p, r, _) =>
            {
                if (!properties.TryGetValue(Key(r), out var stored)) properties[Key(r)] = stored = r.Clone();
                var reply = ((T)stored).Clone();
                client.SetValue(reply, p.Id);
                lockField?.SetValue(reply, lockedTransforms.Contains((uint)instance.GetValue(r)));
                To(p, response, reply);
            });
            foreach (var u in updates)
                On(u, (p, m, raw) => { properties[Key(m)] = m; Pass(p, raw); });
        }

        Drawing2D Canvas(uint id)
        {
            if (!canvases.TryGetValue(id, out var c)) canvases[id] = c = new Drawing2D { InstanceId = id };
            return c;
        }

        static DynamicObject AsObject(DynamicObjectAddRequest o, uint receiver) =>
            new DynamicObject { ClientId = receiver, InstanceId = o.InstanceId, AssetId = o.AssetId, ParentPath = o.ParentPath };

        // The client accepts DynamicObject.AddResponse only when ClientId is its own, so each receiver gets its own copy.
        void AnnounceObject(DynamicObjectAddRequest o)
        {
            foreach (var p in Members.Where(x => x.Id != o.ClientId)) To(p, M.DynamicObject.AddResponse, AsObject(o, p.Id));
        }

        // A leaving client's authorities pass to the lowest remaining member; its note locks are freed.
        void ReleaseHoldings(Peer peer)
        {
            foreach (var n in noteLocks.Where(l => l.Value == peer.Id).Select(l => l.Key).ToArray())
            {
                noteLocks.Remove(n);
                ToAll(M.Note.EditEnd, new NoteEditEnd { InstanceId = n, ClientId = peer.Id });
            }
            uint heir = Members.Select(m => m.Id).DefaultIfEmpty(0u).Min();
            var moved = new ObjectIdentities();
            foreach (var id in authority.Where(a => a.Value == peer.Id).Select(a => a.Key).ToArray())
            {
                authority[id] = heir;
                moved.ObjectIdentities_.Add(new ObjectIdentity { InstanceId = id, AuthorityId = heir });
            }
            if (moved.ObjectIdentities_.Count > 0) ToAll(M.Object.AuthoritiesResponse, moved);
        }
    }
}
