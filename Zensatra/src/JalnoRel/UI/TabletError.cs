/*
 * Shows a modal error dialog whenever UIDialogManager raises its normal or auto-confirm dialog
 * events, which are subscribed only while the component is enabled. Each request sends the
 * main-menu topic, shows the tablet and clears any previous texts and countdown, then fills in the
 * texts, the icon and the two callbacks. The auto-confirm variant also runs a per-frame countdown
 * that calls Confirm when the delay runs out. Confirm and Dismiss each run their callback, stop
 * the countdown and hide the dialog.
 */
#region Vuplex
using Vuplex.WebView;
#endregion

using System.Collections;
using Zensatra.Platforms;
using Zensatra.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Zensatra.JalnoRel.UI
{
	public class TabletError : MonoBehaviour
	{
		private string autoconfirmTextTemplate;
		
		[SerializeField]
		private GameObject errorDialog;
		
		[SerializeField]
		private TextMeshProUGUI errorTopicText;

		[SerializeField]
		private TextMeshProUGUI errorMessageText;

		[SerializeField]
		private TextMeshProUGUI autoConfirmText;
		
		[SerializeField]
		private TextMeshProUGUI confirmButtonText;
		
		[SerializeField]
		private TextMeshProUGUI cancelButtonText;

		[SerializeField]
		private Image modalIcon;

		private const string MainMenuTopic = "Return to main menu";
		
		[SerializeField]
		private Sprite[] errorIcons;
	
		public System.Action ConfirmAction;
		public System.Action DismissAction;

		private void OnEnable()
		{
			UIDialogManager.ShowNormalDialog += ShowNormalDialog;
			UIDialogManager.ShowAutoDialog += ShowAutoconfirmDialog;
		}

		private void OnDisable()
		{
			UIDialogManager.ShowNormalDialog -= ShowNormalDialog;
			UIDialogManager.ShowAutoDialog -= ShowAutoconfirmDialog;
		}
		
		private void ClearFields()
		{
			// Stopping coroutines here keeps a countdown left over from an earlier auto-confirm
			// dialog from confirming the one now being shown.
			StopAllCoroutines();
			errorTopicText.text = "";
			errorMessageText.text = "";
			autoConfirmText.text = "";
			confirmButtonText.text = "";
			cancelButtonText.text = "";
		}
		
		private void ChooseIcon(int id)
		{
			// Ids at or past the end of errorIcons leave the current sprite unchanged.
			if (id < errorIcons.Length)
			{				
				modalIcon.sprite = errorIcons[id];
			}
		}

		/// <summary>
		/// The text is written before elapsed is advanced, and the loop breaks before yielding once
		/// elapsed reaches delay. With a delay of 3 the first frame shows "3", and because F0
		/// rounds, 2.6 seconds left also shows "3".
		/// </summary>
		private IEnumerator AutoConfirmDialog(float delay)
		{
			float elapsed = 0f;
			while (true)
			{
				float remaining = delay - elapsed;
				
				// autoconfirmTextTemplate is used as a format string, and its {0} receives the
				// remaining seconds.
				autoConfirmText.text = string.Format(autoconfirmTextTemplate, remaining.ToString("F0"));
				
				elapsed += Time.deltaTime;
				if (elapsed >= delay) break;
				yield return null;
			}
			Confirm();
		}

		public void ShowAutoconfirmDialog(string topic, string breadText, string confirmText, string cancelText, string autoConfText, float autoConfirmDelay, System.Action confirmAction, System.Action dismissAction, int identifier = 0)
		{
			Messaging.Send(MainMenuTopic, (string)null);
			Tablet.Show();
			ClearFields();
			
			autoconfirmTextTemplate = autoConfText;
			errorTopicText.text = topic;
			errorMessageText.text = breadText;
            confirmButtonText.text = confirmText;
            cancelButtonText.text = cancelText;
            
			ConfirmAction = confirmAction;
			DismissAction = dismissAction;
			
			// Hiding cancel button if there is none.
			cancelButtonText.transform.parent.gameObject.SetActive(cancelText != "");
			ChooseIcon(identifier);

			if (autoConfirmDelay > Mathf.Epsilon)
			{
				errorDialog.SetActive(true);
				StartCoroutine(AutoConfirmDialog(autoConfirmDelay));
			}
		}

		public void ShowNormalDialog(string topic, string breadText, System.Action confirmAction, System.Action dismissAction = null, string confirmText = "", string cancelText = "", int identifier = 0)
		{
			Messaging.Send(MainMenuTopic, (string)null);
			Tablet.Show();
			ClearFields();

			errorTopicText.text = topic;
			errorMessageText.text = breadText;
			confirmButtonText.text = confirmText;
			cancelButtonText.text = cancelText;

			ConfirmAction = confirmAction;
			DismissAction = dismissAction;
			
			// Hiding cancel button if there is none.
			cancelButtonText.transform.parent.gameObject.SetActive(cancelText != "");
			ChooseIcon(identifier);
			
            errorDialog.SetActive(true);
		}
		
		public void Confirm()
		{
			ConfirmAction?.Invoke();
			StopAllCoroutines();
			// The callback runs before the countdown is stopped and the dialog is hidden, and
			// ConfirmAction stays assigned afterwards.
			errorDialog.SetActive(false);
		}

		public void Dismiss()
		{
			DismissAction?.Invoke();
			StopAllCoroutines();
			errorDialog.SetActive(false);
		}
	}
}
