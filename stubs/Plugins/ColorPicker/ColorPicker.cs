// Stand-in for the HSV Color Picker asset (global ColorPicker), written from this program's calls
// only. Nobody can pick here: the colour changes only when the program sets it.
using UnityEngine;
using UnityEngine.Events;

public class ColorPicker : MonoBehaviour
{
    public UnityEvent<Color> onValueChanged = new UnityEvent<Color>();
    Color color = Color.white;

    public Color CurrentColor
    {
        get => color;
        set
        {
            if (color == value) return;
            color = value;
            onValueChanged.Invoke(color);
        }
    }
}
