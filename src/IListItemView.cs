/*
 * Contract for a view that shows the list item passed to Assign.
 */
using UnityEngine;
using UnityEngine.UI;

public interface IListItemView
{
    void Assign(IListItem item);
}
