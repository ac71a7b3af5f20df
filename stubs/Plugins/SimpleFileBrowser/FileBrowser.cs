// Stand-in for SimpleFileBrowser (the fork this program uses: SimpleFileBrowser.FileBrowser),
// written from this program's calls only. No dialog can be shown here: a load dialog answers
// at once as cancelled.
using UnityEngine;

namespace SimpleFileBrowser
{
    public class FileBrowser : MonoBehaviour
    {
        public delegate void OnSuccess(string[] paths);
        public delegate void OnCancel();

        public static bool IsOpen => false;

        public static bool ShowLoadDialog(Canvas canvas, Vector3 offset, OnSuccess onSuccess, OnCancel onCancel)
        {
            Debug.Log("FileBrowser::ShowLoadDialog: no file dialog here, answering cancelled");
            onCancel?.Invoke();
            return true;
        }

        public static void HideDialog() { }
    }
}
