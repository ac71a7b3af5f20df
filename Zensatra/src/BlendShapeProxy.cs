/*
 * Sets one blend shape weight, picked by ShapeIndex, on the assigned SkinnedMeshRenderer from a
 * single float argument.
 */
using UnityEngine;

public class BlendShapeProxy : MonoBehaviour
{
    public int ShapeIndex;
    public SkinnedMeshRenderer Renderer;

    public void SetWeight(float f)
    {
        Renderer?.SetBlendShapeWeight(ShapeIndex, f);
    }
}
