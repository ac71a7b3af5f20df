using System;
using System.Collections.Generic;
using System.Threading;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Tools;
using TMPro;
using UnityEngine;


namespace Zensatra.UI
{
    /// <summary>
    /// Singleton that keeps fatal dialogs alive across scene loads and desktop mode switches by
    /// recording each one and rebuilding its view when needed.
    /// </summary>
    [AllowImplicitInstantiation]
    public class UIDialogManager : ZensatraManager<UIDialogManager>
    {
        enum DialogType
        {
            RequiresResponse,
            AutoConfirm
        }
        
        /// <summary>
        /// Everything needed to recreate a dialog from scratch; the dialog field is the current
        /// view and is null between a scene change and the next load.
        /// </summary>
        class FatalDialogInfo
        {
            public DialogType type;
            public float autoconfirmDelay;
            public string autoconfirmText;
            public string headerText;
            public string breadText;
            public string confirmButtonText;
            public string dismissButtonText;
            public Action confirmAction;
            public Action dismissAction;
            public int id;
            public GameObject dialog;
        }

        /// <summary>
        /// Shared between threads, so every read or write goes under lockObject.
        /// </summary>
        private static List<FatalDialogInfo> currentlyActiveDialogs = new List<FatalDialogInfo>();
        private static object lockObject = new object();
        private static int idcounter = 0;

        [SerializeField] private DialogThatSomeoneShouldRedo ConfirmDialogDesktop;
        [SerializeField] private DialogThatSomeoneShouldRedo ConfirmDialogVR;
        [SerializeField] private DialogThatSomeoneShouldRedo AutoConfirmDialogDesktop;
        [SerializeField] public DialogThatSomeoneShouldRedo AutoConfirmDialogVR;

        /// <summary>
        /// Work queued from other threads, drained in Update; guarded by queueLockObject.
        /// </summary>
        private static Queue<Action> mainThreadScheduleQueue = new Queue<Action>();
        private static object queueLockObject = new object();
        /// <summary>
        /// Stays -1 until the first Update, so calls made before then are queued even on the main
        /// thread and shown on the first frame.
        /// </summary>
        private static int mainThreadId = -1; // Use this to compare if we are on the main thread

        // <msg, breadText, confirmAction, dismissAction, confirmButtonText, dismissButtonText, identifier>
        public static event Action<string, string, Action, Action, string, string, int> ShowNormalDialog;
        public static event Action<string, string, string, string, string, float, Action, Action, int> ShowAutoDialog;

        /// <summary>
        /// DontDestroyOnLoad comes first so the manager and its static list outlive scene loads.
        /// </summary>
        protected override void Awake()
        {
            DontDestroyOnLoad(gameObject);
            base.Awake();
        }

        /// <summary>
        /// Destroys only the views; the records stay so OnSceneLoaded can rebuild every open dialog
        /// in the new scene.
        /// </summary>
        private void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene currentScene,
            UnityEngine.SceneManagement.Scene nextScene)
        {
            lock (lockObject)
            {
                for (int i = 0; i < currentlyActiveDialogs.Count; ++i)
                {
                    FatalDialogInfo fdi = currentlyActiveDialogs[i];
                    Destroy(fdi.dialog);
                    fdi.dialog = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds a view for each recorded dialog with its original text and actions, so an
        /// auto-confirm countdown restarts from its full delay.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            lock (lockObject)
            {
                for (int i = 0; i < currentlyActiveDialogs.Count; ++i)
                {
                    FatalDialogInfo fdi = currentlyActiveDialogs[i];
                    var dialog = CreateDialog(fdi.type);
                    dialog.Init(
                        fdi.autoconfirmDelay,
                        fdi.autoconfirmText,
                        fdi.headerText,
                        fdi.breadText,
                        fdi.confirmButtonText,
                        fdi.dismissButtonText,
                        fdi.confirmAction,
                        fdi.dismissAction);
                    currentlyActiveDialogs[i].dialog = dialog.gameObject;
                }
            }
        }

        /// <summary>
        /// Swaps each view for the prefab of the new mode; the new one is created before the old is
        /// destroyed so the record never points at nothing.
        /// </summary>
        private void OnDesktopModeChanged(Platforms.DesktopPlatform.Mode mode)
        {
            lock (lockObject)
            {
                for (int i = 0; i < currentlyActiveDialogs.Count; ++i)
                {
                    FatalDialogInfo fdi = currentlyActiveDialogs[i];
                    var dialog = CreateDialog(fdi.type);
                    dialog.Init(
                        fdi.autoconfirmDelay,
                        fdi.autoconfirmText,
                        fdi.headerText,
                        fdi.breadText,
                        fdi.confirmButtonText,
                        fdi.dismissButtonText,
                        fdi.confirmAction,
                        fdi.dismissAction);
                    Destroy(fdi.dialog);
                    fdi.dialog = null;
                    currentlyActiveDialogs[i].dialog = dialog.gameObject;
                }
            }
        }
        
        /// <summary>
        /// The first Update records which thread is the main one; the thread checks in the Show
        /// methods depend on it.
        /// </summary>
        public void Update()
        {
            if(mainThreadId < 0)
            {
                mainThreadId = Thread.CurrentThread.ManagedThreadId;
            }
            
            lock (queueLockObject)
            {
                // Tasks run while queueLockObject is held, so a task that enqueues again from the
                // main thread re-enters the lock on the same thread and is drained in this same
                // loop.
                while (mainThreadScheduleQueue.Count > 0)
                {
                    Action task = mainThreadScheduleQueue.Dequeue();
                    task();
                }
            }
        }

        /// <summary>
        /// An unknown id is ignored, so confirm and dismiss may both fire for one dialog without
        /// error.
        /// </summary>
        private static void DismissDialog(int idToRemove)
        {
            lock (lockObject)
            {
                int indexToRemove = currentlyActiveDialogs.FindIndex(fdi => fdi.id == idToRemove);
                if (indexToRemove != -1)
                    currentlyActiveDialogs.RemoveAt(indexToRemove);
            }
        }

        /// <summary>
        /// Parents the new dialog to the parent of the first root object of the active scene; that
        /// scene needs at least one root object or the index throws.
        /// </summary>
        private static DialogThatSomeoneShouldRedo CreateDialog(DialogType type)
        {
            if (type == DialogType.AutoConfirm)
            {                
                return Instantiate(Platforms.DesktopPlatform.CurrentMode == Zensatra.Platforms.DesktopPlatform.Mode.KBAM ? instance.AutoConfirmDialogDesktop : instance.AutoConfirmDialogVR, UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()[0].transform.parent);
            }
            return Instantiate(Platforms.DesktopPlatform.CurrentMode == Zensatra.Platforms.DesktopPlatform.Mode.KBAM ? instance.ConfirmDialogDesktop : instance.ConfirmDialogVR, UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()[0].transform.parent);
        }

        /// <summary>
        /// Only records the dialog; no view is built here, so it first appears when a scene load or
        /// mode change rebuilds views.
        /// </summary>
        private static void ShowDialog(FatalDialogInfo fdi)
        {
            lock (lockObject)
            {
                // Generate a unique ID for the dialog
                int newID = idcounter++;
                // Ids only grow within a run; the int counter wraps after about 2.1 billion
                // dialogs.
                fdi.id = newID;
                // Set up remove listeners
                fdi.confirmAction += () =>
                {
                    DismissDialog(newID);
                };
                fdi.dismissAction += () =>
                {
                    DismissDialog(newID);
                };
                // Add the activedialog to list
                currentlyActiveDialogs.Add(fdi);
            }
        }

        /// <summary>
        /// Shows a dialog that instructs to do one of two options to response to a fatal dialog.
        /// This dialog cannot be removed programmatically.
        /// </summary>
        /// <param name="headerText">Dislog header text.</param>
        /// <param name="breadText">Dialog breadtext.</param>
        /// <param name="confirmButtonText">Instructive text on the affirmative button.</param>
        /// <param name="confirmAction">An operation to be performed upon pressing the confirmation button.</param>
        /// <param name="dismissAction">An operation to be performed upon pressing the dismissal button. Defaults to confirmAction.</param>
        /// <param name="dismissButtonText">Instructive text on the negative button. Defaults to empty string.</param>
        public static void ShowAutoConfirmDialog(string headerText, string breadText, string confirmButtonText,
            string dismissButtonText, string autoconfirmText, float autoconfirmDelay, Action confirmAction,
            Action dismissAction = null, int identifier = 0)
        {
            // Touches Tablet.Instance before the thread check so that singleton exists when the
            // dialog is shown.
            _ = JalnoRel.UI.Tablet.Instance;
            if(Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                lock (queueLockObject)
                {
                    mainThreadScheduleQueue.Enqueue(() =>
                    {
                        ShowAutoConfirmDialog(headerText, breadText, confirmButtonText, dismissButtonText,
                            autoconfirmText,
                            autoconfirmDelay, confirmAction, dismissAction, identifier);
                    });
                }
                return;
            }
            
            // Listeners get a null dismissAction when the caller gave none, while the record falls
            // back to confirmAction.
            FatalDialogInfo fdi = new FatalDialogInfo()
            {
                type = DialogType.AutoConfirm,
                autoconfirmDelay = autoconfirmDelay,
                autoconfirmText = autoconfirmText,
                headerText = headerText,
                breadText = breadText,
                confirmButtonText = confirmButtonText,
                dismissButtonText = dismissButtonText,
                confirmAction = confirmAction,
                dismissAction = dismissAction ?? confirmAction
            };
            // The fallback to confirmAction makes dismissing a dialog with no dismiss action
            // behave like confirming it.
            ShowDialog(fdi);
            ShowAutoDialog?.Invoke(headerText, breadText, confirmButtonText, dismissButtonText,
                autoconfirmText,
                autoconfirmDelay, fdi.confirmAction, dismissAction == null ? null : fdi.dismissAction, identifier);
        }

        /// <summary>
        /// Shows a dialog that instructs to do one of two options to response to a fatal dialog.
        /// This dialog cannot be removed programmatically.
        /// </summary>
        /// <param name="headerText">Dialog header text.</param>
        /// <param name="breadText">Dialog breadtext.</param>
        /// <param name="confirmButtonText">Instructive text on the affirmative button.</param>
        /// <param name="confirmAction">An operation to be performed upon pressing the confirmation button.</param>
        /// <param name="dismissAction">An operation to be performed upon pressing the negative button. Defaults to confirmAction.</param>
        /// <param name="dismissButtonText">Instructive text on the negative button. Defaults to empty string.</param>
        public static void ShowErrorDialog(string headerText, string breadText, string confirmButtonText = "Ok",
            Action confirmAction = null, Action dismissAction = null, string dismissButtonText = "", int identifier = 0)
        {
            _ = JalnoRel.UI.Tablet.Instance;
            if(Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                lock (queueLockObject)
                {
                    mainThreadScheduleQueue.Enqueue(() =>
                    {
                        ShowErrorDialog(headerText, breadText, confirmButtonText,
                                       confirmAction, dismissAction, dismissButtonText, identifier);
                    });
                }
                return;
            }
            
            // Auto-confirm fields stay at default, so the delay is 0 and no countdown starts.
            FatalDialogInfo fdi = new FatalDialogInfo()
            {
                type = DialogType.RequiresResponse,
                headerText = headerText,
                breadText = breadText,
                confirmButtonText = confirmButtonText,
                dismissButtonText = dismissButtonText,
                confirmAction = confirmAction,
                dismissAction = dismissAction ?? confirmAction
            };
            // As with auto dialogs, listeners receive a null dismissAction when the caller gave
            // none, rather than the fallback.
            ShowDialog(fdi);
            ShowNormalDialog?.Invoke(headerText, breadText, fdi.confirmAction, dismissAction == null ? null : fdi.dismissAction, confirmButtonText,
            dismissButtonText, identifier);
        }
    }
}
