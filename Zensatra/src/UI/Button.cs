/*
 * Makes a GameObject react to manipulators. Press and release call OnPress and OnRelease, while
 * gaining and losing focus call the hover events and swap the visuals; gaining focus also sends a
 * short haptic pulse to the manipulator's hand. Each visual swap is opt-in through its Use flag
 * and applies to whichever of Image, RawImage and MeshRenderer the same GameObject has. Focusing
 * manipulators are kept in a list, added on focus gain and removed on focus loss.
 */
using System;
using System.Collections.Generic;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Zensatra.UI
{
    public class Button : MonoBehaviour, IInteractiveObject, IManipulatableObject, IFocusableObject
    {
        [Header("Colors")]
        public bool UseHighlightColor = true;
        public Color NormalColor = Color.white;
        [FormerlySerializedAs("highlitghtColor")]
        public Color HighlightColor = Color.red;

        [Space(10)]
        public bool UseHighlightSprite = false;
        public Sprite NormalSprite;
        public Sprite HighlightSprite;

        [Space(10)]
        public bool UseHighlightMaterial = false;
        public Material NormalMaterial;
        public Material HighlightMaterial;

        public bool BlocksGrab = true;

        [Serializable]
        public class ButtonEvent : UnityEvent<Manipulator>
        {

        }
        public ButtonEvent OnPress;
        public ButtonEvent OnRelease;
        public ButtonEvent OnHoverEnter;
        public ButtonEvent OnHoverExit;

        /// <summary>
        /// Holds one entry per focus gain not yet matched by a loss; a manipulator that gains focus
        /// twice appears twice, and Remove drops only the first match.
        /// </summary>
        private List<Manipulator> focusingManipulators = new List<Manipulator>(2);

        //methods
        private void SetColor(Color color)
        {
            Image image = GetComponent<Image>();
            if (image)
                image.color = color;
            RawImage rawImage = GetComponent<RawImage>();
            if (rawImage)
                rawImage.color = color;
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer)
                meshRenderer.material.color = color;
        }

        private void SetSprite(Sprite sprite)
        {
            Image image = GetComponent<Image>();
            if (image)
                image.sprite = sprite;
        }

        private void SetMaterial(Material mat)
        {
            Image image = GetComponent<Image>();
            if (image)
                image.material = mat;
            RawImage rawImage = GetComponent<RawImage>();
            if (rawImage)
                rawImage.material = mat;
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer)
                meshRenderer.material = mat;
        }

        public bool GetBlocksGrab()
        {
            return BlocksGrab;
        }

        public virtual bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            OnPress?.Invoke(manipulator);
            // Always reports the interaction as handled.
            return true;
        }

        public virtual void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            OnRelease?.Invoke(manipulator);
        }

        public virtual void ManipulatorFocusAcquired(Manipulator manipulator, Vector3 hitPoint)
        {
            OnHoverEnter?.Invoke(manipulator);

            focusingManipulators.Add(manipulator);

            if (UseHighlightColor)
                SetColor(HighlightColor);
            if (UseHighlightSprite)
                SetSprite(HighlightSprite);
            if (UseHighlightMaterial)
                SetMaterial(HighlightMaterial);

            VRTools.SendHapticImpulse(manipulator.HandIndex, channel: 0, amplitude: 40, duration: 0.01f);
        }

        public virtual void ManipulatorFocusLost(Manipulator manipulator)
        {
            OnHoverExit?.Invoke(manipulator);

            focusingManipulators.Remove(manipulator);

            // Reverts each visual that focus gain changed; the same Use flags decide, so only
            // properties that were swapped are restored.
            if (UseHighlightColor)
                SetColor(NormalColor);
            if (UseHighlightSprite)
                SetSprite(NormalSprite);
            if (UseHighlightMaterial)
                SetMaterial(NormalMaterial);
        }
    }
}
