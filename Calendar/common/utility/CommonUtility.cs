/*
 * Static helpers that map a UI element hit by an event back to the data item it displays inside an
 * ItemsControl. The one-argument overload finds the nearest ItemsControl by walking up the visual
 * tree, starting with the source itself. The two-argument overload then climbs from the source
 * toward that control, asking its container generator at each step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calendar.common.utility
{
    public class CommonUtility
    {
        public static object GetItemFromContainer(DependencyObject originalSource)
        {
            var sender = CommonUtility.FindAncestor<ItemsControl>(originalSource);
            if (sender != null)
            {
                return GetItemFromContainer(sender, originalSource);
            }

            return null;
        }
        public static object GetItemFromContainer(ItemsControl sender, DependencyObject originalSource)
        {
            UIElement element = null;

            if (originalSource is UIElement)
            {
                element = (UIElement)originalSource;
            }
            else
            {
                // Sources that are not UIElements, such as text content, are replaced by their
                // logical parent; if there is none, the loop is skipped and null is returned.
                object parent = LogicalTreeHelper.GetParent(originalSource);
                if (parent is UIElement)
                    element = (UIElement)parent;
            }
            while (element != null)
            {
                // Reaching the ItemsControl itself means the source lay outside any item
                // container.
                if (element == sender)
                    return null;
                object item = sender.ItemContainerGenerator.ItemFromContainer(element);
                if (item != DependencyProperty.UnsetValue)
                    return item;
                element = VisualTreeHelper.GetParent(element) as UIElement;
            }
            return null;
        }

        public static T FindAncestor<T>(DependencyObject current)
    where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }
    }
}
