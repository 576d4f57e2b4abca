/*
 * Declares an attached bool IsUnderDragCursor, defaulting to false, settable on any
 * DependencyObject through the static Get/Set pair that WPF binding and XAML expect for attached
 * properties.
 */
using System.Windows;

namespace CyteRo.ui.admin
{
    public static class TreeViewItemDragState
    {
        public static readonly DependencyProperty IsUnderDragCursorProperty = DependencyProperty.RegisterAttached("IsUnderDragCursor", typeof(bool), typeof(TreeViewItemDragState), new UIPropertyMetadata(false));

        public static bool GetIsUnderDragCursor(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsUnderDragCursorProperty);
        }

        public static void SetIsUnderDragCursor(DependencyObject obj, bool value)
        {
            obj.SetValue(IsUnderDragCursorProperty, value);
        }
    }
}
