/*
 * Sets one axis at a time of a referenced Transform's world or local position, world or local
 * rotation, or local scale from a single float. Each setter reads the current value, replaces one
 * component and writes the whole value back, so the other two axes keep what they held at the
 * moment of the call.
 */
#nullable enable

using UnityEngine;

public class TransformSetter : MonoBehaviour
{
    /// <summary>
    /// Every setter uses this with no null check, so it must be assigned before any setter runs;
    /// null! only silences the nullable warning.
    /// </summary>
    [SerializeField] private Transform targetTransform = null!;
    
    private void Awake()
    {
    }

    /// <summary>
    /// World position accounts for parents: with a parent at x=5, unrotated and unscaled,
    /// SetWorldX(7) leaves localPosition.x at 2.
    /// </summary>
    public void SetWorldX(float x)
    {
        targetTransform.position = new Vector3(x, targetTransform.position.y, targetTransform.position.z);
    }
    
    public void SetWorldY(float y)
    {
        targetTransform.position = new Vector3(targetTransform.position.x, y, targetTransform.position.z);
    }
    
    public void SetWorldZ(float z)
    {
        targetTransform.position = new Vector3(targetTransform.position.x, targetTransform.position.y, z);
    }
    
    public void SetLocalX(float x)
    {
        targetTransform.localPosition = new Vector3(x, targetTransform.localPosition.y, targetTransform.localPosition.z);
    }
    
    public void SetLocalY(float y)
    {
        targetTransform.localPosition = new Vector3(targetTransform.localPosition.x, y, targetTransform.localPosition.z);
    }
    
    public void SetLocalZ(float z)
    {
        targetTransform.localPosition = new Vector3(targetTransform.localPosition.x, targetTransform.localPosition.y, z);
    }
    
    /// <summary>
    /// The untouched angles come from eulerAngles, which may read back as an equivalent triple;
    /// after SetWorldAngleX(120) it can read (60,180,180), so a later SetWorldAngleY(30) builds
    /// (60,30,180), a different orientation from (120,30,0).
    /// </summary>
    public void SetWorldAngleX(float x)
    {
        targetTransform.rotation = Quaternion.Euler(x, targetTransform.eulerAngles.y, targetTransform.eulerAngles.z);
    }
    
    public void SetWorldAngleY(float y)
    {
        targetTransform.rotation = Quaternion.Euler(targetTransform.eulerAngles.x, y, targetTransform.eulerAngles.z);
    }
    
    public void SetWorldAngleZ(float z)
    {
        targetTransform.rotation = Quaternion.Euler(targetTransform.eulerAngles.x, targetTransform.eulerAngles.y, z);
    }
    
    /// <summary>
    /// Local angles have the same read-back issue as the world angle setters above, measured
    /// relative to the parent.
    /// </summary>
    public void SetLocalAngleX(float x)
    {
        targetTransform.localRotation = Quaternion.Euler(x, targetTransform.localEulerAngles.y, targetTransform.localEulerAngles.z);
    }
    
    public void SetLocalAngleY(float y)
    {
        targetTransform.localRotation = Quaternion.Euler(targetTransform.localEulerAngles.x, y, targetTransform.localEulerAngles.z);
    }
    
    public void SetLocalAngleZ(float z)
    {
        targetTransform.localRotation = Quaternion.Euler(targetTransform.localEulerAngles.x, targetTransform.localEulerAngles.y, z);
    }
    
    /// <summary>
    /// Scale is set only in local space, so the resulting world scale also depends on every
    /// parent's scale.
    /// </summary>
    public void SetLocalScaleX(float x)
    {
        targetTransform.localScale = new Vector3(x, targetTransform.localScale.y, targetTransform.localScale.z);
    }
    
    public void SetLocalScaleY(float y)
    {
        targetTransform.localScale = new Vector3(targetTransform.localScale.x, y, targetTransform.localScale.z);
    }
    
    public void SetLocalScaleZ(float z)
    {
        targetTransform.localScale = new Vector3(targetTransform.localScale.x, targetTransform.localScale.y, z);
    }
}
