using System.Linq;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface;

/// <summary>A category checkbox's states.</summary>
public static class CategoryCheckbox
{
    /// <summary>
    /// The state's box and whether the tick is implied rather than chosen.
    /// </summary>
    public static (CheckboxState Box, bool Implied) Of(CategorySelectionState state) =>
        state switch
        {
            CategorySelectionState.On => (CheckboxState.Ticked, false),
            CategorySelectionState.Implied => (CheckboxState.Ticked, true),
            CategorySelectionState.Partial => (CheckboxState.Partial, false),
            _ => (CheckboxState.Empty, false),
        };
}
