/*
 * Lets a manipulator drag a UI scrollbar. StartInteraction claims the bar for one manipulator and
 * enlarges its box collider so the drag keeps hitting it. ManipulatorDragged maps each hit point
 * to a normalized position on the bar and sets the ScrollRect's scroll position from it.
 * StopInteraction restores the collider size. Focus callbacks recolour the handle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using Zensatra.Tools;

/// <summary>
/// A script for scrolling a scroll rect by dragging its scrollbar with a manipulator.
/// </summary>
public class Scrollbar : MonoBehaviour, IInteractiveObject, IManipulatableObject, IFocusableObject, IDraggableObject
{
    /// <summary>
    /// Serializable so the events can be wired in the Inspector.
    /// </summary>
    [Serializable]
    public class ButtonEvent : UnityEvent<Manipulator> { }

    // rect of this scrollbar
    private RectTransform rectTransform;
    // area the handle moves in
    private RectTransform rectHandleArea;
    // scrollbar
    private UnityEngine.UI.Scrollbar scrollbar;
    // collider
    private BoxCollider boxCollider;
    //stored value of the collider size
    private Vector3 originalColliderSize;

    // member fields
    private bool isInteracting;
    /// <summary>
    /// Only this manipulator can end the interaction.
    /// </summary>
    private Manipulator currentManipulator;

    public ScrollRect scrollRect;
    public RectTransform HandleRect;
    public RectTransform ScaledContentParent;
    public RectTransform ContentWindow;
    public Color NormalColor = Color.white;
    public Color HighlightColor = Color.red;
    public bool BlocksGrab = true;

    public ButtonEvent OnPress;
    public ButtonEvent OnRelease;
    public ButtonEvent OnHoverEnter;
    public ButtonEvent OnHoverExit;

    #region Unity Event Functions

    private void Awake()
    {
        rectTransform    = GetComponent<RectTransform>();
        scrollbar        = GetComponent<UnityEngine.UI.Scrollbar>();
        // The handle moves within its parent rect; this stays null when HandleRect is unassigned.
        rectHandleArea   = HandleRect?.parent?.GetComponent<RectTransform>();
        boxCollider      = GetComponent<BoxCollider>();
    }

    #endregion

    #region Methods

    void SetColor(Color color)
    {
        var _Image = HandleRect.GetComponent<Image>();
        if (_Image)
            _Image.color = color;
    }

    #endregion

    #region IInteractiveObject interface

    public bool GetBlocksGrab()
    {
        return this.BlocksGrab;
    }

    public bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
    {
        // A second manipulator is refused while another holds the bar.
        if (isInteracting)
        {
            return false;
        }

        //store the collider size
        originalColliderSize = boxCollider.size;
        // The size is stored before the collider is enlarged, so StopInteraction restores the
        // original size.
        OnPress?.Invoke(manipulator);

        //adjust the collider size to emulate a larger collider
        switch (scrollbar.direction)
        {
            case (UnityEngine.UI.Scrollbar.Direction.BottomToTop):
            case (UnityEngine.UI.Scrollbar.Direction.TopToBottom):
                // Vertical bars are enlarged 50 times along x, across the bar, so a manipulator
                // drifting sideways while dragging still hits the collider; horizontal bars are
                // enlarged along y.
                boxCollider.size = new Vector3(boxCollider.size.x * 50.0f, boxCollider.size.y, boxCollider.size.z);
                break;
            case (UnityEngine.UI.Scrollbar.Direction.LeftToRight):
            case (UnityEngine.UI.Scrollbar.Direction.RightToLeft):
                boxCollider.size = new Vector3(boxCollider.size.x, boxCollider.size.y * 50.0f, boxCollider.size.z);
                break;
            default:
                break;
        }


        isInteracting = true;
        currentManipulator = manipulator;
        return true;
    }

    public void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
    {
        // A release from any other manipulator is ignored, and the collider stays enlarged.
        if (manipulator != currentManipulator)
            return;
        
        //restore collider size
        boxCollider.size = originalColliderSize;

        OnRelease?.Invoke(manipulator);
        
        isInteracting = false;
    }

    #endregion

    #region IFocusableObject interface
    
    public void ManipulatorFocusAcquired(Manipulator manipulator, Vector3 hitPoint)
    {
        OnHoverEnter?.Invoke(manipulator);
        // Hover changes the handle's colour only when the handle has an Image.
        SetColor(HighlightColor);
    }

    public void ManipulatorFocusLost(Manipulator manipulator)
    {
        OnHoverExit?.Invoke(manipulator);
        SetColor(NormalColor);
    }
    
    #endregion

    #region IDraggableObject interface

    public void ManipulatorDragged(Manipulator manipulator, Vector3 hitPoint)
    {
        if (!isInteracting)
            return;

        // The world hit point is converted to this rect's local space, and z is dropped.
        var localPoint = (Vector2) transform.InverseTransformPoint(hitPoint);
        Vector2 position;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, localPoint, Camera.main, out position);

        // Rect.PointToNormalized clamps the result to the 0 to 1 range within the bar.
        var normalizedPoint = Rect.PointToNormalized(rectTransform.rect, localPoint);

        var handlePosition    = HandleRect.anchoredPosition;
        switch (scrollbar.direction)
        {
            case (UnityEngine.UI.Scrollbar.Direction.BottomToTop):
            case (UnityEngine.UI.Scrollbar.Direction.TopToBottom):
                {
                    // The content-to-window ratio is divided by the handle's size, so small
                    // handles move the content further per unit dragged.
                    float conversionRatio = CalculateConversionRatio(true) / scrollbar.size;

                    handlePosition.y = rectHandleArea.rect.height  * normalizedPoint.y;
                    // The point is centred on 0.5, scaled, clamped and shifted back into 0 to 1;
                    // with ratio 1 and size 0.5, a point at 0.6 gives 0.1 × 2 + 0.5 = 0.7.
                    scrollRect.verticalNormalizedPosition = Mathf.Clamp((normalizedPoint.y - 0.5f) * conversionRatio, -0.5f, 0.5f) + 0.5f;
                    break;
                }
            case (UnityEngine.UI.Scrollbar.Direction.LeftToRight):
            case (UnityEngine.UI.Scrollbar.Direction.RightToLeft):
                {
                    float conversionRatio = CalculateConversionRatio(false) / scrollbar.size;

                    handlePosition.x = rectHandleArea.rect.width * normalizedPoint.x;
                    scrollRect.horizontalNormalizedPosition = Mathf.Clamp((normalizedPoint.x - 0.5f) * conversionRatio, -0.5f, 0.5f) + 0.5f;
                    break;
                }
        }
    }

    #endregion

    private float CalculateConversionRatio(bool isVertical)
    {
        float ratio = 1.0f;
        // Without both rects the ratio falls back to 1, leaving only the scrollbar size in the
        // scaling.
        if (ScaledContentParent && ContentWindow)
        {
            if (isVertical)
                ratio = ScaledContentParent.sizeDelta.y / ContentWindow.sizeDelta.y;
            else
                ratio = ScaledContentParent.sizeDelta.x / ContentWindow.sizeDelta.x;
        }
        return ratio;
    }
}
