/*
 * Holds one modal dialog's texts and two callbacks. Init fills the labels and may start a
 * countdown coroutine that calls Confirm when it expires, and Confirm or Dismiss runs its callback
 * and then destroys the dialog object.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.UI
{
    public class DialogThatSomeoneShouldRedo : MonoBehaviour
    {
        string autoconfirmTextTemplate;
        public TextMeshProUGUI AutoconfirmText;
        public TextMeshProUGUI HeaderText;
        public TextMeshProUGUI BreadText;
        public TextMeshProUGUI ConfirmButtonText;
        public TextMeshProUGUI DismissButtonText;

        public Action ConfirmAction;
        public Action DismissAction;

        private void Start()
        {
            // In KBAM desktop mode the KBAM platform is put into its Select mode as soon as the
            // dialog starts.
            if (Platforms.DesktopPlatform.CurrentMode == Zensatra.Platforms.DesktopPlatform.Mode.KBAM)
                Platforms.KBAMPlatform.SetMode(Zensatra.Platforms.KBAMPlatform.Mode.Select, null);
        }

        IEnumerator AutoConfirmDialog(float delay)
        {
            float elapsed = 0;

            while (true)
            {
                var dt = delay - elapsed;
                // The remaining seconds go into the template's first placeholder with no decimals:
                // delay 5 and elapsed 0.6 give 4.4, shown as "4".
                AutoconfirmText.text = string.Format(autoconfirmTextTemplate, dt.ToString("F0"));
            
                elapsed += Time.deltaTime;

                if (elapsed >= delay)
                    break;

                yield return null;
            }
            Confirm();
        }
    
        public void Init(float autoconfirmDelay, string autoconfirmText, string headerText, string breadText, string confirmButtonText, string dismissButtonText, Action confirm, Action dismiss)
        {
            name = $"FATAL: {headerText}";
            autoconfirmTextTemplate = autoconfirmText;
            HeaderText.text = headerText;
            BreadText.text = breadText;
            ConfirmButtonText.text = confirmButtonText;
            DismissButtonText.text = dismissButtonText;
            ConfirmAction = confirm;
            DismissAction = dismiss;
            // A delay at or below Mathf.Epsilon shows no countdown and never auto-confirms.
            if(autoconfirmDelay > Mathf.Epsilon)
                StartCoroutine(AutoConfirmDialog(autoconfirmDelay));
        }

        public void Confirm()
        {
            ConfirmAction?.Invoke();
            // Destroying the object also ends any running countdown coroutine.
            Destroy(gameObject);
        }

        public void Dismiss()
        {
            DismissAction?.Invoke();
            Destroy(gameObject);
        }
    }
}
