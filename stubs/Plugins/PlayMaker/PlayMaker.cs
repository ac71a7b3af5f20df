// Stand-in for PlayMaker (HutongGames.PlayMaker: FsmStateAction, FsmString, FsmGameObject and the
// action attributes), written from this program's calls only. No state machine runs them here.
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class ActionCategoryAttribute : Attribute
    {
        public ActionCategoryAttribute(string category) { }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string text) { }
    }

    public abstract class FsmStateAction
    {
        public virtual void OnEnter() { }
        public void Finish() { }
    }

    public class FsmString
    {
        public string Value;
    }

    public class FsmGameObject
    {
        public GameObject Value;
    }
}
