/*
 * Contract for list entries exposing a display name and icon name.
 */
using UnityEngine;
using UnityEngine.UI;

public interface IListItem
{
    string IconName { get; }
    string Name { get; }
}
