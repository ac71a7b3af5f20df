/*
 * Shows a panel that hosts a desktop-view media object and lets the user share it as a
 * presentation. Open places and shows the panel and, if no desktop view exists yet, asks
 * MediaManager to create one; the creation callback later stores it, gives it control, watches its
 * web view for termination and subscribes the consumer to its output. Share starts or stops the
 * presentation, and the presentation start and stop events then swap which of the two buttons is
 * visible. Close destroys the media object only while it is not being presented, so a shared view
 * outlives the hidden panel and is reused on the next Open.
 */
using System;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.Presentation;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

namespace Zensatra.Objects
{
    [Managers.AllowImplicitInstantiation]
    public class DesktopViewWeb : ZensatraManager<DesktopViewWeb>
    {
        /// <summary>
        /// Null until the creation callback runs and again after Close destroys a non-presented
        /// view; every IsPresenting check on it is guarded on this.
        /// </summary>
        private Zensatra.Media.Objects.DesktopView desktopView;
        [SerializeField] private Media.Objects.RawImageMaterialConsumer consumer;
        [SerializeField] private Button ShareButton;
        [SerializeField] private Button StopShareButton;
        [SerializeField] private GameObject confirmCloseDialog;

        private void OnEnable()
        {
            SceneManager.SceneLoaded += OnSceneManagerSceneLoad;
            MediaManager.PresentationStart += OnPresentationEvent;
            MediaManager.PresentationStop += OnPresentationEvent;
        }

        private void OnDisable()
        {
            SceneManager.SceneLoaded -= OnSceneManagerSceneLoad;
            MediaManager.PresentationStart -= OnPresentationEvent;
            MediaManager.PresentationStop -= OnPresentationEvent;
        }

        private void OnSceneManagerSceneLoad(bool isUIScene)
        {
            Close();
        }

        private void OnPresentationEvent(string presentationId)
        {
            // The presentation id is ignored, so any presentation start or stop re-checks whether
            // this particular desktop view is the one being presented.
            UpdateButtonStates(desktopView != null ? MediaManager.IsPresenting(desktopView.Id): false);
        }

        private void OnDesktopViewInitialized(int mediaObjectId)
        {
            desktopView = MediaManager.GetMediaObject<Media.Objects.DesktopView>(mediaObjectId);
            // Runs only once MediaManager has built the object, so desktopView stays null between
            // Open and this callback.
            desktopView.SetControl(true);
            desktopView.WebView.Terminated += OnDesktopViewTerminated;
            MediaManager.Subscribe(mediaObjectId, consumer);
        }

        private void OnDesktopViewTerminated(object sender, TerminatedEventArgs e)
        {
            // Termination is acted on only while presenting; stopping first lets Close see the
            // view as not presented and destroy it, and the confirmation dialog is hidden since
            // there is nothing left to confirm.
            if (MediaManager.IsPresenting(desktopView.Id))
            {
                MediaManager.StopCurrentPresentation();
                confirmCloseDialog.SetActive(false);
                Close();
            }
        }

        private void UpdateButtonStates(bool active)
        {
            RefreshAndSetButtonActive(ShareButton, !active);
            RefreshAndSetButtonActive(StopShareButton, active);
        }

        private void RefreshAndSetButtonActive(Button button, bool active)
        {
            // Toggling interactable off and on makes Unity's Selectable re-run its state
            // transition, so a button does not keep a stale highlighted or pressed look when shown
            // again.
            button.interactable = false;
            button.interactable = true;
            button.gameObject.SetActive(active);
        }

        private void OpenInternal(Vector3 position, Quaternion rotation)
        {
            gameObject.transform.position = position;
            gameObject.transform.rotation = rotation;
            gameObject.SetActive(true);
            // On the first Open desktopView is null, so this shows Share and hides Stop Share.
            UpdateButtonStates(desktopView != null && MediaManager.IsPresenting(desktopView.Id));

            if (desktopView == null)
            {
                MediaManager.Create<Media.Objects.DesktopView>("DesktopView", (OnDesktopViewInitialized), null);
            }
        }

        public void TryClose()
        {
            if (desktopView != null && MediaManager.IsPresenting(desktopView.Id))
            {
                // While sharing, closing needs the user's confirmation instead of hiding the panel
                // straight away.
                confirmCloseDialog.SetActive(true);
            }
            else
            {
                Close();
            }
        }

        public void Close()
        {
            // A presented view is kept, and only the panel is hidden.
            if (desktopView != null && !MediaManager.IsPresenting(desktopView.Id))
            {
                MediaManager.Destroy(desktopView.Id);
                desktopView = null;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Requires desktopView to be set. Asking for the state that already holds, such as sharing
        /// while already sharing, only logs an error.
        /// </summary>
        public void Share(bool active)
        {
            if (active && !MediaManager.IsPresenting(desktopView.Id))
            {
                MediaManager.StartPresentation(desktopView.Id, Start.Types.Type.DesktopView);
            }
            else if (!active && MediaManager.IsPresenting(desktopView.Id))
            {
                MediaManager.StopCurrentPresentation();
            }
            else
            {
                Debug.LogError($"DesktopViewWeb::Share: State mismatch, trying to set share to {active}, while sharing is currently {MediaManager.IsPresenting(desktopView.Id)}");
            }
        }

        public static void Open(Vector3 position, Quaternion rotation)
        {
            // With no instance, Open does nothing.
            if (ZensatraManager<DesktopViewWeb>.Instance)
            {
                ZensatraManager<DesktopViewWeb>.Instance.OpenInternal(position, rotation);
            }
        }
    }
}
