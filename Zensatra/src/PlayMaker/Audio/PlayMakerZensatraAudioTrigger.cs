/*
 * PlayMaker action that, on entering its state, asks the audio event manager instance to trigger
 * the named audio event on the target, then finishes at once. If no manager instance exists,
 * nothing is played.
 */
using Zensatra.Input;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zensatra.PlayMaker.Audio
{
    [HutongGames.PlayMaker.ActionCategory("AudioManager")]
    [HutongGames.PlayMaker.Tooltip(
        "Triggers zensatra audio eventmanager events with in playmaker tool-")]
    public class PlayMakerZensatraAudioTrigger : HutongGames.PlayMaker.FsmStateAction
    {
        public HutongGames.PlayMaker.FsmString audioEvent;
        public HutongGames.PlayMaker.FsmGameObject target;

        public override void OnEnter()
        {
            Managers.ZensatraManager<Zensatra.Audio.Events.AudioEventManager>.Instance?.TriggerAudio(audioEvent.Value, target.Value);
            Finish();
        }

    }
}
