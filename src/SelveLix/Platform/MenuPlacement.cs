using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace SelveLix.Platform
{
    /// <summary>Where the app's menus open.</summary>
    public static class MenuPlacement
    {
        /// <summary>Below the anchor, with the right edges lined up.</summary>
        public static void ShowDropDown(FlyoutBase flyout, Control anchor)
        {
            if (flyout is PopupFlyoutBase popup) popup.Placement = PlacementMode.BottomEdgeAlignedRight;
            flyout.ShowAt(anchor);
        }

        /// <summary>
        /// At the pointer for a click; below the control when the menu key or Shift+F10 asked for
        /// it, since there is no pointer position then.
        /// </summary>
        public static void OpenContext(ContextMenu menu, Control control, ContextRequestedEventArgs e)
        {
            menu.Placement = e.TryGetPosition(control, out _) ? PlacementMode.Pointer : PlacementMode.BottomEdgeAlignedLeft;
            menu.Open(control);
        }
    }
}
