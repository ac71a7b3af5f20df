/*
 * Keeps a stack of UI content instances under ContentTransform, with only the top one active. Push
 * hides the current top and instantiates the new prefab, and Pop destroys the top and reactivates
 * the one beneath. Both fire ContentOpen with the content now shown, which sizing and close-button
 * components listen to. The bottom content is never popped; Close fires StackClose and destroys
 * the whole stack object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.UI
{
    public class UIStack : MonoBehaviour
    {
        public UIStackContent DefaultContent { set => defaultContentPrefab = value;}
        [SerializeField] private UIStackContent defaultContentPrefab;

        public RectTransform ContentTransform;
        public GameObject DefaultContentPrefab;

        public event Action StackClose;
        public Action<UIStackContent> ContentOpen;

        /// <summary>
        /// Peek on an empty stack throws, so Current and PopAll need at least one content.
        /// </summary>
        public UIStackContent Current => contents?.Peek();
        public int Count => contents.Count;

        private Stack<UIStackContent> contents = new Stack<UIStackContent>();

        private void Start()
        {
            // Content pushed before Start prevents the default from being added here; the
            // GameObject field takes priority over the serialized content prefab.
            if(contents.Count == 0)
            {
                if (DefaultContentPrefab != null)
                {
                    Push(DefaultContentPrefab);
                }
                else if (defaultContentPrefab != null)
                {
                    Push(defaultContentPrefab);
                }
            }
        }

        public UIStackContent Push(UIStackContent prefab)
        {
            //Adds the specified Stack Content Prefab
            if (contents.Count == 0 && defaultContentPrefab != null && prefab != defaultContentPrefab)
            {
                Push(defaultContentPrefab);
            }

            if (contents.Count > 0)
            {
                contents.Peek()?.gameObject.SetActive(false);
            }

            var content = Instantiate(prefab, ContentTransform).GetComponent<UIStackContent>();
            content.SetStack(this);
            contents.Push(content);
            ContentOpen?.Invoke(content);
            return content;
        }

        public void Push(GameObject prefab)
        {
            UIStackContent content = prefab.GetComponent<UIStackContent>();
            Push(content);
        }

        public void Pop()
        {
            if (contents.Count > 1)
            {
                Destroy(contents.Pop().gameObject);
                var current = contents.Peek();
                current.gameObject.SetActive(true);
                ContentOpen?.Invoke(current);
            }
            else
            {
                Debug.LogWarning("Trying to pop default content! Use Close() if you want to close the stack.");
            }
        }

        public void PopAll()
        {
            while (contents.Count > 1)
            {
                Destroy(contents.Pop().gameObject);
            }
            var current = contents.Peek();
            current.gameObject.SetActive(true);
            ContentOpen?.Invoke(current);
        }

        public void Close()
        {
            StackClose?.Invoke();
            Destroy(gameObject);
        }
    }
}
