/*
 * Opens a single colour picker under a UI RectTransform and sends each picked colour to the
 * PaintingCanvas in this object's parents and to a swatch graphic. The last picked colour is kept
 * so that a reopened picker starts from it, and Toggle maps a UI toggle onto Open and Close.
 */
using Zensatra.Objects;
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.Tools
{
    public class OpenColorPicker : MonoBehaviour
    {
        private PaintingCanvas canvas;
        private ColorPicker picker;

        public GameObject PickerPrefab;
        public RectTransform Canvas;
        public Graphic Swatch;

        private GameObject pickerInstance;
        private Color CurrentColor = new Color(255, 0, 255);

        void Awake()
        {
            canvas = GetComponentInParent<PaintingCanvas>();
        }

        public void Open()
        {
            Debug.Log("OpenColorPicker::Open");

            // A second Open call does nothing while a picker instance exists.
            if (pickerInstance != null) return;

            pickerInstance = GameObject.Instantiate(PickerPrefab, Canvas);
            picker = pickerInstance.GetComponentInChildren<ColorPicker>();

            // Without a PaintingCanvas parent the picker still opens but is not wired, so picking
            // has no effect.
            if (picker && canvas)
            {
                picker.onValueChanged.AddListener(OnColorChanged);
                picker.CurrentColor = CurrentColor;
            }
        }

        void OnColorChanged(Color color)
        {
            if (canvas != null)
            {
                canvas?.SetMarkerColor(color);
            }

            if (Swatch)
            {
                Swatch.color = color;
            }

            // Kept as the starting colour for the next Open.
            CurrentColor = color;
        }


        public void Close()
        {
            Debug.Log("OpenColorPicker::Close");

            if (pickerInstance != null)
            {
                Destroy(pickerInstance);
            }
        }

        public void Toggle(bool state)
        {
            if (state)
            {
                Open();
                return;
            }

            Close();
        }
    }
}
