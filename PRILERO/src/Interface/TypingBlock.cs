/*
 * Each instance checks its InputField's focus every LateUpdate. While the field is focused, it
 * counts itself in a shared static count and asks Jotunn to block input.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>Tracks whether our menus are accepting keyboard text, and blocks Jotunn's input handling while they are.</summary>
internal sealed class TypingBlock : MonoBehaviour
{
    /// <summary>
    /// The number of instances currently blocking; Active is true while any instance is blocking.
    /// </summary>
    private static int holders;
    private InputField field;
    private bool blocking;

    internal static bool Active => holders != 0;

    private void LateUpdate()
    {
        if (!field) field = GetComponent<InputField>();
        Block(field && field.isFocused);
    }

    private void OnDisable()
    {
        Block(false);
        var system = EventSystem.current;
        if (system && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
    }

    private void Block(bool state)
    {
        // Makes each instance add or remove at most one from the count.
        if (blocking == state) return;
        blocking = state;
        holders += state ? 1 : -1;
        // The count is kept even when the Jotunn call fails with a missing member or type.
        try { JotunnWidgets.BlockInput(state); }
        catch (Exception ex) when (ex is MissingMemberException or TypeLoadException) { }
    }
}
