/*
 * A Graphic that passes CrossFadeAlpha on to every Graphic beneath it, so a whole group fades as
 * one. It skips itself, because GetComponentsInChildren includes this object. Children are cached
 * in Awake, or on first use if that has not run.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class GraphicGroup : Graphic
{
    private Graphic[] children;

    private void UpdateChildren()
    {
        children = GetComponentsInChildren<Graphic>();
    }

    protected override void Awake()
    {
        UpdateChildren();
        base.Awake();
    }

    public override void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
    {
        if (children == null)
            UpdateChildren();

        foreach (var child in children)
        {
            if (child == this)
                continue;
            child.CrossFadeAlpha(alpha, duration, ignoreTimeScale);
        }
    }
}
