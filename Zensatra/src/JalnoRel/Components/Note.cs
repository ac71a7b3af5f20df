/*
 * Listens for "Place note" and "Release note" messages and turns their JSON payloads into a text
 * annotation in the scene, either newly spawned or updated in place. A place payload becomes
 * NoteData. SetNoteContent translates it into a NoteAssetData (font and alignment enums, a style
 * bit field, colors as vectors), GetSpawnPoint picks a pose, and CreateOrUpdate builds or edits
 * the annotation. The static currentNote is shared by every Note and decides between creating and
 * updating. It is cleared after each create, update or release, so a place message only updates an
 * existing note if SetCurrentNote was called with it beforehand.
 */
using Zensatra.Audio;
using Zensatra.Audio.Events;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Network.Managers;
using Zensatra.Utils;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
   public class Note : MonoBehaviour
   {
      /// <summary>
      /// Audio event name played on the new annotation's GameObject, only when a note is
      /// instantiated, not when one is updated.
      /// </summary>
      [SerializeField] private string AudioEventTextAnnotationSpawn;

      private Color noteColor;

      private Color textColor;

      [SerializeField] private TextAnnotationAsset NotePrefab;

      /// <summary>
      /// Shared across all Note components. Null means the next place message instantiates a new
      /// note; non-null means that annotation is edited instead.
      /// </summary>
      private static TextAnnotationAsset currentNote;

      private const string NotePlaceMessage = "Place note";

      private const string NoteReleaseMessage = "Release note";

      private void OnEnable()
      {
         // Registered only while enabled and removed again in OnDisable, so a disabled component
         // handles neither message.
         Messaging.AddListener(NotePlaceMessage, SpawnNote);
         Messaging.AddListener(NoteReleaseMessage, ReleaseNote);
      }

      private void OnDisable()
      {
         Messaging.RemoveListener(NotePlaceMessage, SpawnNote);
         Messaging.RemoveListener(NoteReleaseMessage, ReleaseNote);
      }

      public void SpawnNote(string message)
      {
         Debug.Log("Received Place note message from JalnoRel");
         // JsonUtility leaves any field missing from the payload at its default value, which then
         // falls through to the defaults chosen in SetNoteContent.
         var noteData = JsonUtility.FromJson<NoteData>(message);
         SetNoteContent(noteData);
      }

      public void ReleaseNote(string message)
      {
         var releaseData = JsonUtility.FromJson<NoteReleaseData>(message);
         // The parsed instanceId is used only in this log line; the note that is released is
         // whatever currentNote holds, whatever id the payload carries.
         Debug.Log($"Received Release note message from JalnoRel with instanceId {releaseData.instanceId}");
         NoteManager.ReleaseNote(currentNote);
         // Clearing the shared reference makes the next place message create a fresh note rather
         // than edit the released one.
         SetCurrentNote(null);
      }

      /// <summary>
      /// In the create branch, prefab must be set, since it is what gets instantiated at the given
      /// pose. In the update branch, position and rotation are not used: the existing annotation
      /// keeps its place and only its text and NoteManager entry change.
      /// </summary>
      private void CreateOrUpdate(NoteAssetData data, Vector3 position, Quaternion rotation, TextAnnotationAsset annotation, TextAnnotationAsset prefab = null)
      {
         if (annotation == null)
         {
            Debug.Log("Creating new note");
            annotation = Instantiate(prefab, position, rotation);
            // The null-conditional skips the sound without failing when no AudioEventManager
            // instance exists.
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventTextAnnotationSpawn, annotation.gameObject);
            annotation?.SetText(data);
            // Duplicates also get UpdateCurrentObjectTransform called, after their text has been
            // set.
            if (data.isDuplicate)
            {
               annotation.UpdateCurrentObjectTransform();
            }
         }
         else
         {
            Debug.Log("Updating existing note");
            annotation?.SetText(data);
            NoteManager.UpdateNote(annotation);
         }
         // Runs on both branches, so currentNote never survives past one create or update.
         SetCurrentNote(null);
      }
      public void GetVRSpawnPoint(out Vector3 position, out Quaternion rotation)
      {
         // VR notes take their position and rotation from the tablet's note spawn transform.
         Transform spawnlocation = JalnoRel.UI.Tablet.GetNoteSpawnLocation();
         position = spawnlocation.position;
         rotation = spawnlocation.rotation;
      }

      public void GetHeadSpawnPoint(out Vector3 position, out Quaternion rotation)
      {
         // Fallback pose used when no local head is found: 1.5 units above the origin, unrotated.
         position = new Vector3(0f, 1.5f, 0f);
         rotation = Quaternion.identity;

         var head = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head);
         if(head)
         {
            // The note sits 0.5 units along the head's forward vector, then is lifted back to head
            // height, so looking down does not sink it. Example: head at (2, 1.6, 0) pitched 30°
            // down toward +x gives forward ≈ (0.87, -0.5, 0), an offset point ≈ (2.43, 1.35, 0),
            // then y reset to (2.43, 1.6, 0). Only the head's yaw is kept, so the note stays
            // upright.
            position = head.transform.position + head.transform.forward * 0.5f;
            position.y = head.transform.position.y;
            rotation = Quaternion.Euler(new Vector3(0f, head.transform.rotation.eulerAngles.y, 0f));
         }
      }

      /// <summary>
      /// Duplicates always appear in front of the head. Otherwise VR mode uses the tablet's spawn
      /// point and every other desktop mode uses the head.
      /// </summary>
      public void GetSpawnPoint(out Vector3 position, out Quaternion rotation, bool isDuplicate = false)
      {
         if (isDuplicate)
         {
            GetHeadSpawnPoint(out position, out rotation);
            return;
         }
         if (Platforms.DesktopPlatform.CurrentMode == Platforms.DesktopPlatform.Mode.VR)
         {
            GetVRSpawnPoint(out position, out rotation);
         }
         else
         {
            GetHeadSpawnPoint(out position, out rotation);
         }
      }

      public void SetNoteContent(NoteData noteData, bool duplicate = false)
      {
         string noteText = noteData.content;
         // Null or empty content is replaced by a single space, so the annotation never receives
         // an empty string.
         if (string.IsNullOrEmpty(noteText))
         {
            noteText = " ";
         }

         // Colors come as HTML color strings, e.g. "#FF0000" for red. The success flags are not
         // checked.
         ColorUtility.TryParseHtmlString(noteData.bgColor, out Color newBackgroundColor);
         ColorUtility.TryParseHtmlString(noteData.fontColor, out Color newTextColor);
         this.noteColor = newBackgroundColor;
         this.textColor = newTextColor;
         var noteAssetdata = new NoteAssetData();
         
         // Font names must match exactly and are case-sensitive; any other name, including null,
         // falls back to sans-serif.
         switch (noteData.font)
         {
            case "Source Sans Pro":
               noteAssetdata.font = Protocol.Proto.NoteFont.NfSansserif;
               break;
            case "Source Serif Pro":
               noteAssetdata.font = Protocol.Proto.NoteFont.NfSerif;
               break;
            case "Sriracha":
               noteAssetdata.font = Protocol.Proto.NoteFont.NfHandwritten;
               break;
            default:
               noteAssetdata.font = Protocol.Proto.NoteFont.NfSansserif;
               break;
         }
         noteAssetdata.fontSize = noteData.fontSize;
         // Style words map to bits: "bold" is 1 and "italic" is 2, so "bold italic" gives 3.
         noteAssetdata.fontStyle = this.ConvertStyleToBitField(noteData.fontStyle);
         noteAssetdata.fontColor = Conversions.ToVector4(newTextColor);
         noteAssetdata.width = noteData.width;
         noteAssetdata.height = noteData.height;
         noteAssetdata.bgColor = Conversions.ToVector4(newBackgroundColor);

         // Alignment names are matched exactly and case-sensitively. Anything unrecognised becomes
         // top-left.
         switch (noteData.alignment)
         {
            case "TopLeft":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaTopleft;
               break;

            case "Top":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaTop;
               break;

            case "TopRight":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaTopright;
               break;

            case "Left":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaLeft;
               break;

            case "Center":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaCenter;
               break;

            case "Right":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaRight;
               break;

            case "BottomLeft":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaBottomleft;
               break;

            case "Bottom":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaBottom;
               break;

            case "BottomRight":
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaBottomright;
               break;
            default:
               noteAssetdata.alignment = Protocol.Proto.NoteAlignment.NaTopleft;
               break;
         }
         noteAssetdata.content = noteText;
         noteAssetdata.isDuplicate = noteData.isDuplicate;

         // The pose is computed on every call, but CreateOrUpdate only uses it when currentNote is
         // null and a new note is created.
         GetSpawnPoint(out var position, out var rotation, noteAssetdata.isDuplicate);
         CreateOrUpdate(noteAssetdata, position, rotation, currentNote, NotePrefab);
         
      }

      public static void SetCurrentNote(TextAnnotationAsset asset)
      {
         currentNote = asset;
      }

      /// <summary>
      /// Uses case-sensitive substring checks, so "Bold" adds nothing while "semibold" counts as
      /// bold. Examples: "italic" gives 2, "" gives 0.
      /// </summary>
      public uint ConvertStyleToBitField(string fontStyle)
      {
         uint bitField = 0;

         if (fontStyle.Contains("bold"))
         {
            bitField += 1;
         }

         if (fontStyle.Contains("italic"))
         {
            bitField += 2;
         }

         return bitField;
      }
   }
}
