using System.Windows;

namespace CyteRo.ui.shopping
{
    /// <summary>
    /// This is a generic class whose only purpose is to provide an Attached Property
    /// called "IsUnderDragCursor".  Any other WPF element can use this property to
    /// control it's appearance during a drag-drop operation.
    /// </summary>
    public static class ListBoxItemDragState
    {
        #region IsUnderDragCursor
        public static bool GetIsUnderDragCursor(DependencyObject obj)   
            { return (bool)obj.GetValue(IsUnderDragCursorProperty); }
        public static void SetIsUnderDragCursor(DependencyObject obj, bool value)
            { obj.SetValue(IsUnderDragCursorProperty, value); }

        /// <summary>
        /// Defaults to false, so an element that was never marked reads as not under the drag
        /// cursor. The getter's cast relies on only bools being stored.
        /// </summary>
        public static readonly DependencyProperty IsUnderDragCursorProperty =
            DependencyProperty.RegisterAttached("IsUnderDragCursor", typeof(bool), typeof(ListBoxItemDragState), new UIPropertyMetadata(false));
        #endregion //IsUnderDragCursor
    }
}
