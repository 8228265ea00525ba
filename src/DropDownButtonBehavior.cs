/*
 * Makes a button open its own context menu directly below itself when clicked; a click handler is
 * added when the behavior attaches and removed when it detaches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace SyvaRa
{
    /// <summary>
    /// For buttons with dropdown menus.
    /// </summary>
    public class DropDownButtonBehavior : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // Passing true means the handler still runs when another handler has already marked
            // the click handled.
            AssociatedObject.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AssociatedObject_Click),
                                        true);
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.ContextMenu != null)
            {
                // The placement target makes Bottom position the menu relative to this button.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // A new delegate for the same method on the same instance matches the one that was
            // added, so removal works.
            AssociatedObject.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AssociatedObject_Click));
        }
    }
}
