/*
 * Converts a string, int or float argument to the type an Animator parameter expects, so a caller
 * limited to one argument type can still set float, int and bool parameters.
 */
using System.Globalization;
using UnityEngine;

public class AnimatorProxy : MonoBehaviour
{
    public Animator Animator;

    public void SetIntAsFloat(string s, int i)
    {
      Animator?.SetFloat(s, (float)i);
    }

    public void SetFloatAsInt(string s, float f)
    {
        // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        Animator?.SetInteger(s, (int)f);
    }

    public void SetStringAsFloat(string s, string x)
    {
        // Parsing uses the invariant culture and throws on malformed text.
        Animator?.SetFloat(s, float.Parse(x, CultureInfo.InvariantCulture));
    }

    public void SetStringAsInt(string s, string x)
    {
        // Unlike the float setter, no culture is passed here, and malformed text throws.
        Animator?.SetInteger(s, int.Parse(x));
    }

    public void SetStringAsBool(string s, string x)
    {
        Animator?.SetBool(s, bool.Parse(x));
    }

}
