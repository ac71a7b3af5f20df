/*
 * Shows progress by scaling the bar's local Y by the given value, so 0.5 draws it at half height;
 * Error sets the status text to "ERROR" and turns the bar red.
 */
using Zensatra.Network.Handlers;
using UnityEngine;
using TMPro;

namespace Zensatra.Objects
{
    public class ProgressBar : MonoBehaviour {

        public GameObject Bar;
        public TextMeshProUGUI StatusText;

        void Awake() {
        }

        public void Hide() {
            gameObject.SetActive(false);
        }

        public void Show() {
            gameObject.SetActive(true);
        }

        public void Set(float value) {
            Bar.transform.localScale = new Vector3(1, value, 1);
       }

        public void Error() {
            StatusText.text = "ERROR";
            Bar.GetComponentInChildren<MeshRenderer>().material.SetColor("_Color", new Color(1, 0, 0));

        }
    }

}
