/*
 * A Button whose state transitions tint every Graphic in its hierarchy, its own included, instead
 * of one target graphic.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Simple UI button which supports a MultiGraphic color state, typically for complex / icon buttons.
/// </summary>
public class MultiGraphTargetButton : Button
{
    private Graphic[] graphics;

    protected override void Awake()
    {
        base.Awake();
    }

    bool GetGraphics()
    {
        graphics = GetComponentsInChildren<Graphic>();
        return graphics != null && graphics.Length > 0;
    }

    /// <summary>
    /// Collects the graphics again on every transition, so later-added children are tinted too, and
    /// does nothing if there are none. The color comes from the ColorBlock for the state and fades
    /// over fadeDuration unless instant.
    /// </summary>
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        var hasGraphics = GetGraphics();
        if (!hasGraphics) return;
        var color = state switch
        {
            SelectionState.Disabled => colors.disabledColor,
            SelectionState.Highlighted => colors.highlightedColor,
            SelectionState.Normal => colors.normalColor,
            SelectionState.Pressed => colors.pressedColor,
            SelectionState.Selected => colors.selectedColor,
            _ => Color.white,
        };
        var duration = instant ? 0f : colors.fadeDuration;
        foreach (var graphic in graphics)
        {
            graphic.CrossFadeColor(color, duration, true, true);
        }
    }
}
