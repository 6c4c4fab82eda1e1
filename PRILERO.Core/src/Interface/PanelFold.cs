using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface;

/// <summary>
/// The rule panel folded up: only the header and the status strip stay, and the panel keeps its place.
/// </summary>
public static class PanelFold
{
    /// <summary>Whether a part shows: every part while unfolded, only the header and the strip while folded.</summary>
    public static bool Shows(PanelPart part, bool folded) => !folded || part is PanelPart.Header or PanelPart.Strip;

    /// <summary>
    /// The height the panel is placed with. Folded, it is the height it had unfolded (once known), so folding
    /// leaves its top where it was instead of letting the clamp move the short panel.
    /// </summary>
    public static float PlacedHeight(bool folded, float height, float unfoldedHeight) =>
        folded && unfoldedHeight > height ? unfoldedHeight : height;

    /// <summary>The fold button's tip: what a click does now.</summary>
    public static Tooltip ButtonTooltip(bool folded) => folded
        ? Tooltip.Of(Message.Of("prilero_panel_unfold"), Message.Of("prilero_panel_unfold_tip"))
        : Tooltip.Of(Message.Of("prilero_panel_fold"), Message.Of("prilero_panel_fold_tip"));
}

/// <summary>
/// The PRILERO button that shows and hides the rule panel, hanging under the chest's panel.
/// </summary>
public static class PanelToggle
{
    /// <summary>The button's tip: what a click does now.</summary>
    public static Tooltip Tip(bool shown) => shown
        ? Tooltip.Of(Message.Of("prilero_panel_hide"), Message.Of("prilero_panel_hide_tip"))
        : Tooltip.Of(Message.Of("prilero_panel_show"), Message.Of("prilero_panel_show_tip"));

    /// <summary>
    /// The button's top-left corner: under the chest panel's bottom edge, at its left, centre or right.
    /// <paramref name="offsetX"/> moves it right and <paramref name="offsetY"/> down, when finite.
    /// </summary>
    public static (float X, float Y) Place(PanelRect chest, float width, ToggleButtonPlace place, float offsetX, float offsetY)
    {
        // A non-finite width is taken as zero, so the button still lands by the chest.
        if (!Finite(width) || width < 0f)
            width = 0f;
        var x = place switch
        {
            ToggleButtonPlace.Left => chest.Left,
            ToggleButtonPlace.Right => chest.Right - width,
            _ => chest.Left + (chest.Width - width) / 2f,
        };
        return (x + (Finite(offsetX) ? offsetX : 0f), chest.Bottom - (Finite(offsetY) ? offsetY : 0f));
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
