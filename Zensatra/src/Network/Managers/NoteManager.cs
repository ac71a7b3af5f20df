/*
 * Keeps the session's shared text notes in sync and coordinates a per-note edit lock. Notes are
 * registered by network instance id once their NetworkIdentity is ready: locally created ones push
 * their content, and remotely created ones request it. Incoming content, lock grants and lock
 * releases are applied to the registered note, and content updates are accepted only from the
 * note's current lock holder. Editing follows a request, grant, update and release sequence
 * through the static methods. The registry is recreated before each scene load, and transform
 * responses for notes get their Z scale forced back to 1.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Network.Managers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Transform = Zensatra.Protocol.Proto.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Network.Managers
{
    [InstantiateOnStart]
    public class NoteManager : ZensatraManager<NoteManager>
    {
        /// <summary>
        /// Registered notes keyed by network instance id. It is null until the first
        /// BeforeSceneLoaded, then replaced with an empty map before each scene load, so notes from
        /// the previous scene are forgotten.
        /// </summary>
        private Dictionary<uint, TextAnnotationAsset> notes;
        /// <summary>
        /// The single active note, shared statically. Activate deactivates it before activating
        /// another, so these methods keep at most one note active at a time.
        /// </summary>
        private static TextAnnotationAsset s_CurrentActiveNote;
        protected override void Awake()
        {
            base.Awake();
            
            // The listeners are registered once the session client is ready, while the scene-load
            // hook below is attached immediately.
            SessionClient.Instance.OnReady(() =>
            {
                SessionClient.Instance.ListenReliable<NoteUpdate>(Message.Note.Update, OnNoteUpdate);
                SessionClient.Instance.ListenReliable<NoteResponse>(Message.Note.Response, OnNoteResponse);
                SessionClient.Instance.ListenReliable<NoteEditResponse>(Message.Note.EditResponse, OnNoteEditResponse);
                SessionClient.Instance.ListenReliable<NoteEditEnd>(Message.Note.EditEnd, OnNoteEditEnd);
                SessionClient.Instance.ListenReliable<Transform>(Message.Transform.Response, OnTransformResponse);
                
            }, true);

            LocalScene.BeforeSceneLoaded += Initialize;
        }
        
        private void Initialize()
        {
            notes = new Dictionary<uint, TextAnnotationAsset>();
        }
        
        private void Activate(TextAnnotationAsset asset)
        {
            // Does nothing if the asset is already active. Unity's object truthiness treats a
            // destroyed previous note as absent, so a destroyed note is not deactivated.
            if (asset?.Active != true)
            {
                if (s_CurrentActiveNote)
                {
                    Deactivate(s_CurrentActiveNote);
                }
                
                asset.Active = true;
                s_CurrentActiveNote = asset;
            }
        }
        
        private void Deactivate(TextAnnotationAsset asset)
        {
            // The shared field is cleared only when the given asset was active; an inactive asset
            // leaves s_CurrentActiveNote untouched.
            if (asset?.Active == true)
            {
                asset.Active = false;
                s_CurrentActiveNote = null;
            }
        }

        private void OnNoteResponse(NoteResponse response)
        {
            // Only answers to this client's own NoteRequest are applied. The response carries the
            // full content plus the current lock holder, and the lock holder also sets context
            // menu availability.
            if((response?.ClientId ?? 0) == SessionClient.Instance.ClientId)
            {
                Debug.Log($"Received NoteReponse message with instanceId {response.Note.InstanceId}...");
                // The second check skips notes that are registered but whose object has been
                // destroyed.
                if (notes.TryGetValue(response.Note.InstanceId, out var note) && note)
                {
                    NoteAssetData newData = new NoteAssetData
                    {
                        content = response.Note.Content,
                        alignment = response.Note.Alignment,
                        font = response.Note.Font,
                        fontColor = response.Note.FontColor,
                        fontSize = response.Note.FontSize,
                        fontStyle = response.Note.FontStyle,
                        width = response.Note.Width,
                        height = response.Note.Height,
                        bgColor = response.Note.BgColor,
                        clientLockId = response.Note.LockId
                    };
                    
                    note.SetText(newData);
                    note.SetContextMenuAvailability(response.Note.LockId);
                    
                    Debug.Log("...updated.");
                }
            }
        }

        private void OnNoteUpdate(NoteUpdate update)
        {
            // Updates for unregistered or destroyed notes are ignored.
            if (notes.TryGetValue(update.Note.InstanceId, out TextAnnotationAsset note) && note)
            {
                Debug.Log($"Received NoteUpdate message with instanceId {update.Note.InstanceId}...");
                // The sender is compared with the lock id the note currently holds, not with the
                // one in the message. So only the client holding the lock can change a note's
                // content, and other updates are dropped without a log.
                if (update.ClientId == note.LockId)
                {
                    NoteAssetData newData = new NoteAssetData
                    {
                        content = update.Note.Content,
                        alignment = update.Note.Alignment,
                        font = update.Note.Font,
                        fontColor = update.Note.FontColor,
                        fontSize = update.Note.FontSize,
                        fontStyle = update.Note.FontStyle,
                        width = update.Note.Width,
                        height = update.Note.Height,
                        bgColor = update.Note.BgColor,
                        clientLockId = update.Note.LockId
                    };
                    
                    note.SetText(newData);
                    note.SetContextMenuAvailability(update.Note.LockId);
                    
                    Debug.Log($"...valid update from lock holder");
                }
            }
        }

        private void OnNoteEditResponse(NoteEditResponse response)
        {
            // This is the answer to an edit request. Every client refreshes the context menu with
            // the granted lock id, and only the granted client opens the note for editing.
            if (notes.TryGetValue(response.InstanceId, out TextAnnotationAsset note))
            {
                Debug.Log($"Received NoteEditResponse message with instanceId {response.InstanceId} with LockId {response.LockId}.");
                note.SetContextMenuAvailability(response.LockId);
                
                if (response.LockId == SessionClient.Instance.ClientId)
                {
                    note.EditNote();
                }
            }
        }

        private void OnNoteEditEnd(NoteEditEnd release)
        {
            if (notes.TryGetValue(release.InstanceId, out TextAnnotationAsset note))
            {
                Debug.Log($"Received NoteEditEnd message with instanceId {release.InstanceId} from ClientId {release.ClientId}.");
                // Passing 0 clears the lock holder on every client, whoever sent the release.
                note.SetContextMenuAvailability(0);
            }
        }

        private async void OnTransformResponse(Transform transform)
        {
            // Transforms whose Z scale is already about 1 need no correction and are skipped
            // before the lookup, including those for objects that are not notes.
            if (Mathf.Approximately(transform.Scale.Z, 1))
            {
                return;
            }
            
            bool bHasTextAnnotationAssetMapping = notes.TryGetValue(transform.InstanceId, out var note);

            if (bHasTextAnnotationAssetMapping)
            {
                Debug.Log($"Received Transform response message for a TextAnnotationAsset with instanceId {transform.InstanceId}. " +
                          $"Setting Z-axis scale from {transform.Scale.Z} to 1.");
                
                // Authority is requested and awaited before the scale changes, so this client owns
                // the corrected transform. Example: an incoming scale of (2, 3, 0.5) becomes a
                // local scale of (2, 3, 1).
                var identity = note.GetComponent<NetworkIdentity>();
            
                if (identity != null) {
                    identity.GetAuthority();
                    await UniTask.WaitUntil(() => identity.HasAuthority);
                    // The note may be destroyed while waiting; Unity's null comparison catches
                    // that case.
                    if (note != null)
                    {
                        note.transform.localScale = new Vector3(transform.Scale.X, transform.Scale.Y, 1);
                    }
                }
            }
        }

        public static void AddNote(TextAnnotationAsset note)
        {
            // Each static entry point returns silently for a null note or one without a
            // NetworkIdentity. Each defers its work until the identity is ready, so InstanceId is
            // valid when used.
            var identity = note?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return;
            }
            
            identity.WhenReady(() => {
                // A remotely created note asks for its content, which arrives through
                // OnNoteResponse. A locally created note announces its own data as a NoteUpdate.
                if(identity.CreationMethod != ObjectCreationMethod.CreatedLocally)
                {
                    Debug.Log($"Adding remotely created note with instanceId {identity.InstanceId}, requesting content.");
                    SessionClient.Instance.SendReliable<NoteRequest>(Message.Note.Request, new NoteRequest
                    {
                        InstanceId = identity.InstanceId,
                        ClientId = SessionClient.Instance.ClientId
                    });
                }
                else
                {
                    var update = note.GetNoteData();
                    SessionClient.Instance.SendReliable<NoteUpdate>(Message.Note.Update, update);
                    Debug.Log($"Added locally created note with instanceId {identity.InstanceId}");
                }
                
                // Dictionary.Add throws if the same instance id is registered twice.
                Instance.notes.Add(identity.InstanceId, note);
            });
        }

        public static void UpdateNote(TextAnnotationAsset note)
        {
            var identity = note?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return;
            }
            
            identity.WhenReady(() => {
                // The content is sent while this client still holds the lock, because receivers
                // accept content only from the note's current lock holder. The lock is released
                // afterwards.
                var update = note.GetNoteData();
                Debug.Log($"Updating note with instanceId {identity.InstanceId}");
                SessionClient.Instance.SendReliable<NoteUpdate>(Message.Note.Update, update);
                ReleaseNote(note);
            });
        }
        
        public static void RemoveNote(TextAnnotationAsset note)
        {
            var identity = note?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return;
            }
            
            identity.WhenReady(() => {
                Debug.Log($"Removing note with instanceId {identity.InstanceId}");
                // Uses WeakInstance, so removal is skipped when it is null. The note is
                // deactivated before it is unregistered.
                WeakInstance?.Deactivate(note);
                WeakInstance?.notes.Remove(identity.InstanceId);
            });
        }
        
        public static void RequestEdit(TextAnnotationAsset note)
        {
            var identity = note?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return;
            }
            
            identity.WhenReady(() => {
                Debug.Log($"Requesting edit lock for note with instanceId {identity.InstanceId}");
                // The lock is not taken here; the grant arrives later as a NoteEditResponse.
                SessionClient.Instance.SendReliable<NoteEditRequest>(Message.Note.EditRequest, new NoteEditRequest
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId
                });
            });
        }
        
        public static void ReleaseNote(TextAnnotationAsset note)
        {
            var identity = note?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return;
            }

            identity.WhenReady(() => {
                Debug.Log($"Releasing lock on note with instanceId {identity.InstanceId}");
                // Receivers clear the lock for this note in OnNoteEditEnd.
                SessionClient.Instance.SendReliable<NoteEditEnd>(Message.Note.EditEnd, new NoteEditEnd
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId
                });
            });
        }
    }
}
