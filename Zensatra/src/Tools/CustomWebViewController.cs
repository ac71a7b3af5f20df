/*
 * Drives a CustomWebViewPrefab, either assigned or taken from the same object. The controller
 * holds the target URL and pushes it into the web view once the prefab reports Initialized. When a
 * page load fails, or the view ends up with an empty URL, it reloads after a delay. Only one
 * reload coroutine handle is tracked, and each scheduled reload clears that handle through its
 * completion callback so a later check can schedule again. Messages from the web view are relayed
 * through the base class event once initialization has happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zensatra.Browser.Vuplex;
using UnityEngine;
using Zensatra.Utils;
using Vuplex.WebView;

namespace Zensatra.Tools
{
	public class CustomWebViewController : WebViewControllerBase
	{
		[SerializeField]
		[Tooltip("Should the page be reloaded when PageLoadFailed is thrown?")]
		private bool reloadOnPageLoadFail = true;

		[SerializeField]
		[Tooltip("How long should wait (in seconds) before triggering a reload.")]
		private float reloadOnPageLoadFailDelay = 1f;

		private bool initialized = false;
		
		[SerializeField]
		private CustomWebViewPrefab customWebViewPrefab;
		private Coroutine reloadCoroutine;

		private void Awake() {
			if(customWebViewPrefab == null) {
				customWebViewPrefab = GetComponent<CustomWebViewPrefab>();
			}
			// Initialization completes later, and this handler loads whatever Url holds at that
			// moment, so a URL stored by an earlier LoadUrl call is applied here.
			customWebViewPrefab.Initialized += (o, e) => {
				initialized = true;
				if (!string.IsNullOrEmpty(Url))
				{
					customWebViewPrefab.WebView.LoadUrl(Url);
				}
				// Web view messages are only forwarded from this point on, through the base
				// class's MessageEmitted event.
				customWebViewPrefab.WebView.MessageEmitted += OnMessageEmitted;
			};
		}
		
		private void OnEnable() {
			customWebViewPrefab.PageLoadFailed += OnPageLoadFailed;
		}

		private void OnDisable() {
			customWebViewPrefab.PageLoadFailed -= OnPageLoadFailed;
		}

		private void Update() {
			// Catches a web view that exists but reports no URL while one is wanted; the
			// reloadCoroutine check stops this per-frame test from stacking reloads.
			if (customWebViewPrefab != null && customWebViewPrefab.WebView != null
				&& string.IsNullOrEmpty(customWebViewPrefab.WebView.Url) 
				&& !string.IsNullOrEmpty(Url)
				&& reloadCoroutine == null) {
				Debug.LogWarning("CustomWebViewPrefab::Update: Scheduling a page reload due to empty URL.");
				reloadCoroutine = StartCoroutine(Reload(delegate { reloadCoroutine = null; }));
			}
		}

		private void OnPageLoadFailed(object sender, EventArgs e) {
			if (reloadOnPageLoadFail) {
				Debug.LogWarning("CustomWebViewController::OnPageLoadFailed: Scheduling a page reload.");
				// A new failure restarts the delay rather than queuing a second reload.
				if(reloadCoroutine != null) {
					StopCoroutine(reloadCoroutine);
				}
				reloadCoroutine = StartCoroutine(Reload(delegate { reloadCoroutine = null; }));
			}
		}
		
		/// <summary>
		/// afterReload runs after the load call, and both callers use it to clear reloadCoroutine.
		/// </summary>
		IEnumerator Reload(Action afterReload = null) {
			yield return new WaitForSeconds(reloadOnPageLoadFailDelay);
			LoadUrlInternal(Url);
			afterReload?.Invoke();
		}

		void LoadUrlInternal(string url) {
			// An empty URL shows a blank HTML page instead; with no web view, either call does
			// nothing.
			if (string.IsNullOrEmpty(url)) {
				customWebViewPrefab.WebView?.LoadHtml("");
			}
			else {
				customWebViewPrefab.WebView?.LoadUrl(url);
			}
		}
		
		public override void LoadUrl(string url, bool invokeUpdate = true) {
			// The first call only records the URL and marks the controller initialized, leaving
			// the load to the Initialized handler. Later calls load only when the URL differs, so
			// repeating the current URL does nothing.
			if (!initialized) {
				initialized = true;
				Url = url;
				if (invokeUpdate) {
					StateUpdated?.Invoke(this);
				}
			}
			else if(!Url.Equals(url)) {
				// A pending delayed reload is cancelled so it does not trigger an extra load after
				// this one.
				if (reloadCoroutine != null) {
					StopCoroutine(reloadCoroutine);
					reloadCoroutine = null;
				}
				Url = url;
				LoadUrlInternal(Url);
				if (invokeUpdate) {
					StateUpdated?.Invoke(this);
				}
			}
		}

		public override void InvokeUrlChange() {
			StateUpdated?.Invoke(this);
		}

		public override void SetResolution(int width, int height) {
			if (customWebViewPrefab != null) {
				customWebViewPrefab.SetResolution(width, height);
			}
		}

		public override void PostMessage(string data) {
			if (customWebViewPrefab != null && customWebViewPrefab.WebView != null) {
				customWebViewPrefab.WebView.PostMessage(data);
			}
			else {
				Debug.LogError($"CustomWebViewController::PostMessage: Could not post message {data}. WebView is null!");
			}
		}

		public override void ExecuteJavaScript(string javascript) {
			if (customWebViewPrefab != null && customWebViewPrefab.WebView != null)
			{
				customWebViewPrefab.WebView.ExecuteJavaScript(javascript);
			}
			else
			{
				Debug.LogError($"CustomWebViewController::ExecuteJavaScript: Could not execute javascript {javascript}. WebView is null!");
			}
		}
	}
}
