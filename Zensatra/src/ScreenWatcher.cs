/*
 * Raises OnOrientationChange when a layout change of this RectTransform comes with a new screen
 * orientation. The last orientation is static and shared, so only the first instance to see a
 * change raises its event.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class ScreenWatcher : MonoBehaviour
{
    private static ScreenOrientation orientation;

    public Action<ScreenOrientation> OnOrientationChange;

    private void OnRectTransformDimensionsChange()
    {
        var newOrientation = Screen.orientation;
        if (orientation != newOrientation)
        {
            orientation = newOrientation;
            OnOrientationChange?.Invoke(newOrientation);
        }
    }
}
