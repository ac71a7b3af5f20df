/*
 * Connects game code to a context menu that is drawn elsewhere, using named messaging topics. Game
 * code calls the static SetContext. It goes through the one instance captured in Awake and sends a
 * header and its list of action names on the open topic. While enabled, the component listens for
 * the menu's replies. A selection is parsed, raised as ActionSelected and followed by a clear
 * message. A hide is raised as Hide, and a size report is raised as SizeChanged with its width and
 * height.
 */
using System;
using UnityEngine;

/*
 * The concept is to give the players context as to what they can do with different files and parts of the environment. To do so, a contextual menu is created. 
 * Below is the main infrastructure of the menu object. 
 */

namespace Zensatra
{
    namespace JalnoRel
    {
        namespace Components
        {
            // Component that handles the context!
            public class Context : MonoBehaviour
            {
                /// <summary>
                /// Listeners are registered and messages are sent under these exact strings, so
                /// both sides of the channel must use the same text for each topic.
                /// </summary>
                const string OpenContextTopic = "Open context menu";
                const string SelectedTopic = "Context select";
                const string HideContextTopic = "Context hide";
                const string clearContextTopic = "Clear context";
                const string sizeingTopic = "Context size";

                /// <summary>
                /// Set by the last Context to run Awake. SetContext sends nothing while this is
                /// null or its object has been destroyed, because a destroyed Unity object tests
                /// false.
                /// </summary>
                static Context instance;

                /// <summary>
                /// Payload of the open topic: the header text plus the action names to offer, in
                /// list order.
                /// </summary>
                [Serializable]
                struct ContextMessage
                {
                    public string header;
                    public string[] contextList;
                }

                /// <summary>
                /// Read with JsonUtility, so the incoming JSON keys must be exactly width and
                /// height to fill these fields.
                /// </summary>
                [Serializable]
                struct ContextSize
                {
                    public int width;
                    public int height;
                }

                #region Events
                public static event Action Hide;
                public static event Action<int, int> SizeChanged;
                public static event Action<string> ActionSelected;
                #endregion

                private void Awake()
                {
                    instance = this;
                }

                /// <summary>
                /// Listeners exist only while the component is enabled, so replies that arrive
                /// while it is disabled raise no events.
                /// </summary>
                private void OnEnable()
                {
                    Messaging.AddListener(HideContextTopic, HideContext);
                    Messaging.AddListener(SelectedTopic, Select);
                    Messaging.AddListener(sizeingTopic, SetHeight);
                }

                private void OnDisable()
                {
                    Messaging.RemoveListener(HideContextTopic, HideContext);
                    Messaging.RemoveListener(SelectedTopic, Select);
                    Messaging.RemoveListener(sizeingTopic, SetHeight);
                }

                void SetContextInternal(string header, string[] actions)
                {
                    ContextMessage contextMessage = new ContextMessage()
                    {
                        header = header,
                        contextList = actions
                    };

                    // Tell pixie to open context menu
                    Messaging.Send(new Message<ContextMessage>
                    {
                        topic = OpenContextTopic,
                        args = contextMessage
                    });
                }

                void ClearOptions()
                {
                    Messaging.Send(new Message<string>
                    {
                        topic = clearContextTopic,
                        args = null
                    });
                }

                /// <summary>
                /// Expects JSON with a value field: for example {"value":"Open"} raises
                /// ActionSelected with Open. Subscribers get the action name, not its position in
                /// the list. The clear message goes out only after every handler has run.
                /// </summary>
                void Select(string message)
                {
                    // Catch the response and call it back to user
                    StringMessage receivedMessage = JsonUtility.FromJson<StringMessage>(message);
                    ActionSelected?.Invoke(receivedMessage.value);

                    // Clear weird behavior when rightclick a lot
                    ClearOptions();
                }

                void HideContext(string message)
                {
                    Hide?.Invoke();
                }

                void SetHeight(string message)
                {
                    ContextSize msg = JsonUtility.FromJson<ContextSize>(message);
                    SizeChanged?.Invoke(msg.width, msg.height);
                }

                /// <summary>
                /// Static entry point for game code; when no instance has woken yet, the call
                /// returns without sending anything.
                /// </summary>
                public static void SetContext(string header, string[] actions)
                {
                    if (instance)
                        instance.SetContextInternal(header, actions);
                }
            }
        }
    }
}
