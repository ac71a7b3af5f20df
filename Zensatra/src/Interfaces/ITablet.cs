/*
 * Tablet UI control. It covers visibility of the panel, header, keyboard and background, an app
 * stack with open and close, header title and back button, keyboard input listeners, loading
 * indicators, and a file dialog.
 */
using System;
using Zensatra.Tablet;
using Zensatra.Tablet.Apps;
using UnityEngine;

namespace Zensatra.Interfaces
{
    public interface ITablet
    {
        void SetActive(bool active);
        void SetHeaderActive(bool active);
        void SetKeyboardActive(bool active);
        /// <summary>
        /// Takes an app prefab and returns a TabletAppBase.
        /// </summary>
        TabletAppBase OpenApp(TabletAppBase appPrefab);
        TabletAppBase GetCurrentApp();
        void CloseCurrentApp();
        void CloseAllApps();
        void Close();
        void SetCanvasMode(RenderMode mode);
        void SetHeaderTitle(string title);
        void SetHeaderBackButtonActive(bool active);
        GameObject SetCustomHeader(GameObject prefab);
        void AddKeyboardInputListener(Action<string> listener);
        void RemoveKeyboardInputListener(Action<string> listener);
        TabletMode GetMode();
        void SetIndeterminateLoadingWheelActive(bool active);
        void SetIndeterminateLoadingBarActive(bool active, string title = null);
        void SetIndeterminateLoadingBarValue(float value);
        void SetContentBackgroundActive(bool active);
        /// <summary>
        /// Reports the chosen path to onSuccess, or calls onCancel. folderMode selects folders, and
        /// the bool result tells whether the dialog was shown.
        /// </summary>
        bool ShowFileDialog(Action<string> onSuccess, Action onCancel, bool folderMode = false, string initialPath = null, string title = "Select File", string loadButtonText = "Select");
        void HideFileDialog();
    }
}
