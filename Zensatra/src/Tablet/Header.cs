/*
 * Tablet header that switches between a default title bar and custom content built from a prefab.
 * Setting a title removes custom content and restores the default bar. The close button is wired
 * while the header is enabled and closes the current app of the tablet above it.
 */
using Zensatra.Interfaces;

using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Zensatra.Tablet
{
	public class Header : MonoBehaviour
	{
		[SerializeField] private TextMeshProUGUI header;
		[SerializeField, Tooltip("Reference to button in header which closes stack content.")] private Button closeContentButton;
		[SerializeField] private RectTransform defaultHeader;
		[SerializeField] private RectTransform customHeader;
		private GameObject customHeaderContent;

		private void Awake()
		{
		}

		private void OnEnable()
		{
			closeContentButton.onClick.AddListener(OnCloseContentButtonClick);
		}

		private void OnDisable()
		{
			closeContentButton.onClick.RemoveListener(OnCloseContentButtonClick);
		}

		private void OnCloseContentButtonClick()
		{
			GetComponentInParent<ITablet>()?.CloseCurrentApp();
		}

		public void SetTitle(string title)
		{
			// The default bar is restored only when custom content exists; otherwise only the text
			// changes.
			if (customHeaderContent)
			{
				Destroy(customHeaderContent);
				customHeader.gameObject.SetActive(false);
				defaultHeader.gameObject.SetActive(true);
			}

			header.text = title;
		}

		public void SetBackButtonActive(bool active)
		{
			closeContentButton.gameObject.SetActive(active);
		}

		public GameObject SetCustomHeader(GameObject prefab)
		{
			// Earlier custom content is destroyed first so it does not stay beside the new
			// content.
			if (customHeaderContent != null)
			{
				Destroy(customHeaderContent);
			}

			customHeader.gameObject.SetActive(true);
			defaultHeader.gameObject.SetActive(false);
			customHeaderContent = Instantiate(prefab, customHeader);
			return customHeaderContent;
		}
	}

}
