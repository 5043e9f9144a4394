/*
 * Fills a list row's icon and title from an IListItem, loading the sprite from Resources by
 * IconName and skipping any field that is unassigned.
 */
using UnityEngine;
using UnityEngine.UI;

    public class ListItemView : MonoBehaviour, IListItemView {
        public Image icon;
        public Text title;

        public void Assign(IListItem item) {
            // An empty or null IconName leaves the current sprite in place.
            if (icon != null && !string.IsNullOrEmpty(item.IconName)) {
                icon.sprite = Resources.Load<Sprite>(item.IconName);
            }
            if (title != null) {
                title.text = item.Name;
            }
        }
    } // class ListItemView
