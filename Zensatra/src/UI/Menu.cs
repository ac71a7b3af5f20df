/*
 * Menu panel in the UI stack that reparents added MenuItems under ItemContainer.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class Menu : UIStackContent
    {
        public RectTransform ItemContainer;
        
        public void AddItem(MenuItem item)
        {
            item.SetParent(ItemContainer);
        }
    }
}
