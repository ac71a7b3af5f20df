/*
 * A text note that can sit on a DrawingBoard and be edited, duplicated and locked across the
 * network. Awake caches components, sets the default size and snaps the note to the board's
 * top-left corner; a parent change repeats the snap. SetText applies incoming note data to the
 * label, mesh, collider and indicators. CompileNoteData and GetNoteData read that state back out,
 * as an editor payload or as a protocol note. NoteManager holds the note from NetworkAwake to
 * OnDestroy, and SetContextMenuAvailability applies the lock that disables the context menu.
 */
using System.Collections.Generic;
using Zensatra.JalnoRel;
using Zensatra.JalnoRel.Components;
using Zensatra.JalnoRel.UI;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.UI;
using Zensatra.Utils;
using TMPro;
using UnityEngine;
using Material = UnityEngine.Material;
using Space = UnityEngine.Space;
using Vector4 = UnityEngine.Vector4;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Network.Handlers
{
    [DisallowMultipleComponent]
    public class TextAnnotationAsset : MonoBehaviour, INetworkComponent, IObjectContextMulti
    {
        /// <summary>
        /// Awake and SetText use noteMesh, Label, lockIndicator and overflowIndicator without null
        /// checks, so each must be assigned.
        /// </summary>
        [SerializeField] private GameObject noteMesh;
        [SerializeField] TextMeshPro Label;
        [SerializeField] private GameObject overflowIndicator;
        [SerializeField] private GameObject lockIndicator;
        /// <summary>
        /// These three assets become the keys of fontDictionary and the only fonts SetText chooses
        /// from.
        /// </summary>
        [SerializeField] private TMP_FontAsset sansFontAsset;
        [SerializeField] private TMP_FontAsset serifFontAsset;
        [SerializeField] private TMP_FontAsset handwrittenFontAsset;

        /// <summary>
        /// Reading .material in Awake gives this renderer its own material instance, so color
        /// changes affect only this note.
        /// </summary>
        private Material noteMaterial;
        private float fontSize;
        /// <summary>
        /// Set only by SetText, so it stays null until then. CompileNoteData reads this property,
        /// whereas GetNoteData reads Label.text.
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// 0 means unlocked; otherwise it holds the client id given to SetContextMenuAvailability.
        /// </summary>
        public uint LockId { get; private set; }
        public float FontSize {
            get => fontSize;
            set
            {
                // Keeps the cached value and the label in step. SetText writes Label.fontSize
                // directly instead.
                fontSize = value;
                Label.fontSize = value;
            }
        }

        public bool Active { get; set; }

        public DrawingBoard Board { get; set; }


        private NetworkIdentity identity;
        private ObjectContext context;
        /// <summary>
        /// Maps each font asset to the name sent in NoteData. ParseFontToProto relies on the same
        /// map.
        /// </summary>
        private readonly Dictionary<TMP_FontAsset, string> fontDictionary = new();
        private BoxCollider boxCollider;
        
        private const string NoteEditMessage = "Edit note";
        private const string NoteDuplicateMessage = "Duplicate note";

        /// <summary>
        /// The object needs a BoxCollider, because Awake resizes it at once. It also needs an
        /// ObjectContext and a NetworkIdentity, which the lock and data methods use later.
        /// </summary>
        private void Awake() {
            identity = GetComponent<NetworkIdentity>();
            context = GetComponent<ObjectContext>();
            boxCollider = GetComponent<BoxCollider>();
            LockId = 0;

            noteMaterial = noteMesh.GetComponent<MeshRenderer>().material;
            // Default size is a 0.15 by 0.15 mesh with a collider 0.005 deep. SetText later
            // resizes both from note data and keeps that depth.
            noteMesh.transform.localScale = new Vector3(0.15f, 0.15f, 1f);
            boxCollider.size = new Vector3(0.15f, 0.15f, 0.005f);

            fontSize = Label.fontSize;
            Board = GetComponentInParent<DrawingBoard>();
            lockIndicator.SetActive(false);
            
            //Hard-code font names for build compatibility because Resources.Load doesn't work
            fontDictionary.Add(sansFontAsset, SansFontString);
            // Add throws on a null or repeated key, so each of the three font fields needs its own
            // distinct asset.
            fontDictionary.Add(serifFontAsset, SerifFontString);
            fontDictionary.Add(handwrittenFontAsset, HandWrittenFontString);
            
            //Set position
            if(Board) {
                // Puts the note at the board's top-left corner with the board's rotation and makes
                // the board its direct parent. It then moves the note 0.002 along its own -Z axis.
                transform.SetPositionAndRotation(Board.TopLeft, Board.transform.rotation);
                transform.SetParent(Board.transform);
                transform.Translate(-0.002f*Vector3.forward, Space.Self);
                var rect = Board.transform.localScale;
                // The label rect takes the board's local scale as width and height; a board scaled
                // 2 by 1 gives a 2 by 1 rect.
                Label.rectTransform.sizeDelta = new Vector2(rect.x, rect.y);
                
            }
        }

        /// <summary>
        /// NoteManager tracks the note from network wake-up until the object is destroyed.
        /// </summary>
        public void NetworkAwake() => NoteManager.AddNote(this);
        private void OnDestroy() => NoteManager.RemoveNote(this);

        /// <summary>
        /// Re-finds the board after any parent change and repeats the snap without reparenting. If
        /// the new parent chain has no board, Board becomes null and the note is left where it is.
        /// </summary>
        private void OnTransformParentChanged() {
            Board = GetComponentInParent<DrawingBoard>();
            if(Board) {
                transform.SetPositionAndRotation(Board.TopLeft, Board.transform.rotation);
                transform.Translate(-0.002f*Vector3.forward, Space.Self);
                if (Label) {
                    var rect = Board.transform.localScale;
                    Label.rectTransform.sizeDelta = new Vector2(rect.x, rect.y);
                }
            }
        }

        /// <summary>
        /// Builds the editor payload. Null or empty Text becomes a single space, and colors become
        /// "#RRGGBB" without alpha. The style string is "bold|italic", "bold|", "italic" or empty.
        /// </summary>
        private NoteData CompileNoteData() {

            string content = Text;
            if (string.IsNullOrEmpty(content))
            {
                content = " ";
            }

            var alignment = Label.alignment.ToString(); 
            // The font color is read in gamma space, the inverse of the linear conversion SetText
            // applies.
            string fontColor = "#" + ColorUtility.ToHtmlStringRGB(Label.color.gamma);
            string fontStyle = (Label.fontStyle.HasFlag(FontStyles.Bold) ? "bold|" : "" )+
                               (Label.fontStyle.HasFlag(FontStyles.Italic) ? "italic" : "" ); 

            string bgColor = "#" + ColorUtility.ToHtmlStringRGB(noteMaterial.color);
            // A font missing from the dictionary leaves fontString null rather than throwing.
            fontDictionary.TryGetValue(Label.font, out var fontString); 
            // In the UI scene the instance id is fixed at 1; elsewhere it comes from the
            // NetworkIdentity.
            return new NoteData
            {
                content = content,
                alignment = alignment,
                font = fontString,
                fontColor = fontColor,
                fontStyle = fontStyle,
                fontSize = Label.fontSize,
                width = noteMesh.transform.localScale.x,
                height = noteMesh.transform.localScale.y,
                bgColor = bgColor,
                instanceId = SceneManager.IsUiScene ? 1u : identity.InstanceId,
                objectScale = transform.localScale
            };
        }

        /// <summary>
        /// Builds the protocol update from the live label, so it sends Label.text rather than Text.
        /// It keeps alpha in both colors and includes the current LockId. FontStyle is the raw flag
        /// value of TMP's FontStyles, which SetText casts back.
        /// </summary>
        public Zensatra.Protocol.Proto.NoteUpdate GetNoteData() {
            var note = new Zensatra.Protocol.Proto.NoteUpdate
            {
                ClientId = ZensatraManager<SessionClient>.Instance.ClientId,
                Note = new Protocol.Proto.Note()
                {
                    InstanceId = identity.InstanceId,
                    Content = Label.text,
                    Alignment = ParseAlignmentToProto(),
                    Font = ParseFontToProto(),
                    FontColor = ((Vector4)Label.color.gamma).ToVector4(),
                    FontStyle = (uint)Label.fontStyle,
                    FontSize = Label.fontSize,
                    Width = noteMesh.transform.localScale.x,
                    Height = noteMesh.transform.localScale.y,
                    BgColor = ((Vector4)noteMaterial.color).ToVector4(),
                    LockId = LockId,
                }
            };
            return note;
        }

        public void SetContextMenuAvailability(uint newLockId) {
            LockId = newLockId;
            // Locked only for other clients. LockId 0 or this client's own id leaves the menu
            // enabled and the indicator hidden, while any other id disables the menu and shows the
            // indicator.
            var lockEnabled = LockId != 0 && LockId != ZensatraManager<SessionClient>.Instance.ClientId;
            context.SetDisabled(lockEnabled);
            lockIndicator.SetActive(lockEnabled);
        }

        /// <summary>
        /// Publishes the payload under the edit topic, then opens the tablet UI. DuplicateNote
        /// sends the same payload under its own topic and opens nothing.
        /// </summary>
        public void EditNote() {
            var note = CompileNoteData();
            Messaging.Send(new Message<NoteData>
            {
                topic = NoteEditMessage,
                args = note
            });
            JalnoRel.UI.Tablet.Show();
        }

        public void DuplicateNote() {
            var note = CompileNoteData();
            Messaging.Send(new Message<NoteData>
            {
                topic = NoteDuplicateMessage,
                args = note
            });
        }

        public void SetText(NoteAssetData noteData) {
            // Unknown font values fall back to the sans asset, matching the fallbacks of
            // ParseFontToProto.
            switch (noteData.font) {
                case NoteFont.NfSansserif: Label.font = sansFontAsset; break;
                case NoteFont.NfSerif: Label.font = serifFontAsset; break;
                case NoteFont.NfHandwritten: Label.font = handwrittenFontAsset; break;
                default:  Label.font = sansFontAsset; break;
            }

            var fontColor = new Color(noteData.fontColor.X, noteData.fontColor.Y, noteData.fontColor.Z,
                noteData.fontColor.W);
            // Incoming font color is treated as gamma space and stored as linear, so GetNoteData's
            // .gamma read returns the same values.
            Label.color = fontColor.linear;
            Label.fontSize = noteData.fontSize;
            Label.fontStyle = (FontStyles)noteData.fontStyle;
            
            noteMesh.transform.localScale = new Vector3(noteData.width, noteData.height, 1);
            // The overflow indicator goes to the bottom-right corner and the lock indicator to the
            // top-left, each 0.0001 along -Z.
            overflowIndicator.transform.localPosition = new Vector3(noteData.width * 0.5f, -noteData.height * 0.5f, -0.0001f);
            lockIndicator.transform.localPosition = new Vector3(-noteData.width*0.5f, noteData.height*0.5f, -0.0001f);
            // Both indicators are sized to a fifth of the shorter side; a 0.15 by 0.3 note gives
            // 0.03.
            var lockScale = Mathf.Min(noteData.width, noteData.height) * 0.2f;
            overflowIndicator.transform.localScale = new Vector3(lockScale, lockScale, 0.01f);
            lockIndicator.transform.localScale = new Vector3(lockScale, lockScale, 0.01f);
            

            // The label rect is 265 units per mesh unit, so a 0.15-wide note gets a 39.75-wide
            // rect.
            Label.rectTransform.sizeDelta = new Vector2(265f*noteData.width, 265f*noteData.height);
            var bgColor = new Color(noteData.bgColor.X, noteData.bgColor.Y, noteData.bgColor.Z, noteData.bgColor.W);
            noteMaterial.color = bgColor;

            // The collider matches the new face size but keeps its depth from Awake.
            boxCollider.size = new Vector3(noteData.width, noteData.height, boxCollider.size.z);
            
            Text = noteData.content;
            Label.text = noteData.content;
            
            Label.alignment = ParseAlignmentFromProto(noteData.alignment);
            
            // Lays out the new text now, so isTextOverflowing reflects this content instead of the
            // previous layout.
            Label.ForceMeshUpdate();
            overflowIndicator.SetActive(Label.isTextOverflowing);
        }

        public void UpdateCurrentObjectTransform() {
            ObjectTransform.UpdateCurrentTransform(identity, transform);
        }

        (string label, System.Action action)[] IObjectContextMulti.GetObjectContext() {
            // Edit marks this note as current, then goes through NoteManager.RequestEdit when
            // connected or opens the editor directly when offline. Duplicate always runs locally.
            return new (string, System.Action)[] {
                (
                    "Edit", () => {
                        Zensatra.JalnoRel.Components.Note.SetCurrentNote(this);
                        if(ZensatraManager<SessionClient>.Instance.IsConnected)
                            NoteManager.RequestEdit(this);
                        else
                            EditNote();
                    }
                ),
                (
                    "Duplicate", () => {
                        DuplicateNote();
                    }
                )
            };
        }

        /// <summary>
        /// Any alignment without a case falls back to TopLeft.
        /// </summary>
        private TextAlignmentOptions ParseAlignmentFromProto(NoteAlignment alignment) {
            switch (alignment) {
                case NoteAlignment.NaTopleft: return TextAlignmentOptions.TopLeft;
                case NoteAlignment.NaTop: return TextAlignmentOptions.Top;
                case NoteAlignment.NaTopright: return TextAlignmentOptions.TopRight;
                case NoteAlignment.NaLeft: return TextAlignmentOptions.Left;
                case NoteAlignment.NaCenter: return TextAlignmentOptions.Center;
                case NoteAlignment.NaRight: return TextAlignmentOptions.Right;
                case NoteAlignment.NaBottomleft: return TextAlignmentOptions.BottomLeft;
                case NoteAlignment.NaBottom: return TextAlignmentOptions.Bottom;
                case NoteAlignment.NaBottomright: return TextAlignmentOptions.BottomRight;
            }
            return TextAlignmentOptions.TopLeft;
        }
        /// <summary>
        /// TMP alignments outside the nine listed, such as justified ones, are sent as NaTopleft.
        /// </summary>
        private NoteAlignment ParseAlignmentToProto() {
            switch (Label.alignment) {
                case TextAlignmentOptions.TopLeft: return NoteAlignment.NaTopleft;
                case TextAlignmentOptions.Top: return NoteAlignment.NaTop;
                case TextAlignmentOptions.TopRight: return NoteAlignment.NaTopright;
                case TextAlignmentOptions.Left: return NoteAlignment.NaLeft;
                case TextAlignmentOptions.Center: return NoteAlignment.NaCenter;
                case TextAlignmentOptions.Right: return NoteAlignment.NaRight;
                case TextAlignmentOptions.BottomLeft: return NoteAlignment.NaBottomleft;
                case TextAlignmentOptions.Bottom: return NoteAlignment.NaBottom;
                case TextAlignmentOptions.BottomRight: return NoteAlignment.NaBottomright;
            }
            return NoteAlignment.NaTopleft;
        }

        //We can't use built-in filename-based font dictionary because it doesn't work on builds. So we're doing this hackery instead :D
        private
            const string SansFontString = "Source Sans Pro";
        /// <summary>
        /// These names are the font values written into NoteData and the cases ParseFontToProto
        /// switches on.
        /// </summary>
        private
            const string SerifFontString = "Source Serif Pro";
        private
            const string HandWrittenFontString = "Sriracha";

        private NoteFont ParseFontToProto() { 
            // Uses the indexer, so a label font that is not one of the three assets throws
            // KeyNotFoundException, unlike the TryGetValue in CompileNoteData.
            switch (fontDictionary[Label.font]) {
                case SansFontString: return NoteFont.NfSansserif;
                case SerifFontString: return NoteFont.NfSerif;
                case HandWrittenFontString: return NoteFont.NfHandwritten;
            }
            return NoteFont.NfSansserif;
        }
    }
}
