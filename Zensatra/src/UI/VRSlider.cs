/*
 * Lets a manipulator drive a UI Slider. Focus events highlight the handle and fire hover events,
 * and StartInteraction claims the slider for one manipulator. While it is claimed,
 * ManipulatorDragged turns the hit point into a slider value, and StopInteraction releases it only
 * for the manipulator that claimed it.
 */
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Zensatra.UI
{
    public class VRSlider : MonoBehaviour, IInteractiveObject
    {
        public class ButtonEvent : UnityEvent<Manipulator>
        {
        }

        Slider slider;
        RectTransform rectTransform;
        BoxCollider boxCollider;
        
        bool isInteracting = false;
        /// <summary>
        /// Not cleared on release; the next StartInteraction overwrites it.
        /// </summary>
        Manipulator currentManipulator;

        public RectTransform HandleRect;

        public Color NormalColor = Color.white;

        public Color HighlightColor = Color.red;

        public bool BlocksGrab = true;

        public ButtonEvent OnPress;
        public ButtonEvent OnRelease;

        public ButtonEvent OnHoverEnter;
        public ButtonEvent OnHoverExit;
        
        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            slider = GetComponent<Slider>();
            // The collider stays null when HandleRect is unassigned.
            boxCollider = HandleRect?.GetComponent<BoxCollider>();
        }

        /// <summary>
        /// Image, RawImage and MeshRenderer on the handle are each optional, and whichever exist
        /// get the color; HandleRect must be assigned before focus events arrive.
        /// </summary>
        void SetColor(Color color)
        {
            Image image = HandleRect.GetComponent<Image>();
            
            if (image)
            {
                image.color = color;
            }

            RawImage rawImage = HandleRect.GetComponent<RawImage>();

            if (rawImage)
            {
                rawImage.color = color;
            }

            MeshRenderer meshRenderer = HandleRect.GetComponent<MeshRenderer>();

            // Reading .material gives this renderer its own material instance, so the tint does
            // not touch the shared asset.
            if (meshRenderer && meshRenderer.material)
                meshRenderer.material.color = color;
        }
        
        public void ManipulatorDragged(Manipulator manipulator, Vector3 hitPoint)
        {
            if(!isInteracting)
                return;
            
            // The hit point is taken into the slider's local space and then to 0–1 fractions of
            // its rect; PointToNormalized clamps, so dragging past an end pins the value at min or
            // max.
            Vector2 position = rectTransform.InverseTransformPoint(hitPoint);
            Vector2 pivot = Rect.PointToNormalized(rectTransform.rect, position);
            
            Vector2 anchoredPosition = HandleRect.anchoredPosition;

            switch (slider.direction)
            {
                case Slider.Direction.LeftToRight:
                case Slider.Direction.RightToLeft:
                    // With width 120 and pivot 0.25, x is 30, so the value is min + 0.25 × (max −
                    // min); RightToLeft flips the fraction to 0.75.
                    float xPos = 1 / rectTransform.rect.size.x;
                    
                    anchoredPosition.x = rectTransform.rect.width * pivot.x;
                    
                    float xNorm = anchoredPosition.x * xPos;
                    if (slider.direction == Slider.Direction.RightToLeft)
                        xNorm = 1 - xNorm;
                    slider.value = slider.minValue + xNorm * (slider.maxValue - slider.minValue);
                    break;
                
                case Slider.Direction.BottomToTop:
                case Slider.Direction.TopToBottom:
                    float yPos = 1 / rectTransform.rect.size.y;
                    
                    // Vertical example: height 200 and pivot.y 0.6 give y 120 and yNorm 0.6;
                    // TopToBottom flips this to 0.4, so a 0–10 slider gets 4.
                    anchoredPosition.y = rectTransform.rect.height * pivot.y;

                    float yNorm = anchoredPosition.y * yPos;
                    if (slider.direction == Slider.Direction.TopToBottom)
                        yNorm = 1 - yNorm;
                    slider.value = slider.minValue + yNorm * (slider.maxValue - slider.minValue);
                    break;
            }
        }

        public bool GetBlocksGrab()
        {
            return BlocksGrab;
        }

        public void ManipulatorFocusAcquired(Manipulator manipulator, Vector3 hitPoint)
        {
            OnHoverEnter?.Invoke(manipulator);
            SetColor(HighlightColor);
        }

        public void ManipulatorFocusLost(Manipulator manipulator)
        {
            OnHoverExit?.Invoke(manipulator);
            SetColor(NormalColor);
        }

        public bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            // A second manipulator is refused while one is interacting, and the false return tells
            // the caller the interaction did not start.
            if(isInteracting)
                return false;
            
            OnPress?.Invoke(manipulator);
            isInteracting = true;
            currentManipulator = manipulator;

            return true;
        }

        public void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            // Stops from any other manipulator are ignored, so only the owner ends the drag.
            if(currentManipulator != manipulator)
                return;
            
            OnRelease?.Invoke(manipulator);
            isInteracting = false;
        }
    }
}
