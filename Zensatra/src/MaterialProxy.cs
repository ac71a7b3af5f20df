/*
 * Sets a float or int shader property on one material of the assigned renderer, picked by
 * MaterialIndex.
 */
using UnityEngine;

public class MaterialProxy : MonoBehaviour
{
    public int MaterialIndex;
    public Renderer Renderer;

    public void SetFloat(string s, float f)
    {
        Renderer?.materials[MaterialIndex]?.SetFloat(s, f);
    }

    public void SetInt(string s, int i)
    {
        Renderer?.materials[MaterialIndex]?.SetInt(s, i);
    }
}
