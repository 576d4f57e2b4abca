using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRo.source.common.dragdrop
{
    public static class DragDropUtilities
    {
        /// <summary>
        /// Determines whether the specified item container has vertical orientation
        /// </summary>
        public static bool HasVerticalOrientation(FrameworkElement itemContainer)
        {
            bool hasVerticalOrientation = true;
            if (itemContainer != null)
            {
                Panel parentPanel = VisualTreeHelper.GetParent(itemContainer) as Panel;
                if (parentPanel is StackPanel)
                {
                    hasVerticalOrientation = ((StackPanel)parentPanel).Orientation == Orientation.Vertical;
                }
                else if (parentPanel is WrapPanel)
                {
                    hasVerticalOrientation = ((WrapPanel)parentPanel).Orientation == Orientation.Vertical;
                }
            }

            return hasVerticalOrientation;
        }

        /// <summary>
        /// Tries to insert an itemToInsert in an ItemsControl (since its itemSource could be an IList or IList(Of itemToInsert)'s type at a specific insertionIndex.
        /// </summary>
        public static void InsertItemInItemsControl(ItemsControl itemsControl, object itemToInsert, int insertionIndex)
        {
            if (itemToInsert != null)
            {
                var collection = itemsControl.ItemsSource;
                if (collection == null)
                {
                    itemsControl.Items.Insert(insertionIndex, itemToInsert);
                }
                else
                {
                    if (collection is IList)
                    {
                        ((IList)collection).Insert(insertionIndex, itemToInsert);
                    }
                    else
                    {
                        Type collectionItemsType = collection.GetType();
                        if (collectionItemsType.GetInterface("IList`1") != null)
                        {
                            collectionItemsType.GetMethod("Insert").Invoke(collection, new object[] { insertionIndex, itemToInsert });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries to remove an itemToRemove from an ItemsControl (since its itemSource could be an IList or IList(Of draggedItem)'s type.
        /// </summary>
        /// <returns>removal index of the removed item. -1 for not found</returns>
        public static int RemoveItemFromItemsControl(ItemsControl itemsControl, object itemToRemove)
        {
            int removalIndex = -1;
            if (itemToRemove != null)
            {
                removalIndex = itemsControl.Items.IndexOf(itemToRemove);
                if (removalIndex != -1)
                {
                    var collection = itemsControl.ItemsSource;
                    if (collection == null)
                    {
                        itemsControl.Items.RemoveAt(removalIndex);
                    }
                    else
                    {
                        if (collection is IList)
                        {
                            ((IList)collection).RemoveAt(removalIndex);
                        }
                        else
                        {
                            Type collectionItemsType = collection.GetType();
                            if (collectionItemsType.GetInterface("IList`1") != null)
                            {
                                collectionItemsType.GetMethod("RemoveAt").Invoke(collection, new object[] { removalIndex });
                            }
                        }
                    }
                }
            }

            return removalIndex;
        }

        /// <summary>
        /// Determines whether the clicked point is in the first half of the specified container.
        /// </summary>
        public static bool IsInFirstHalf(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            if (hasVerticalOrientation)
            {
                return clickedPoint.Y < container.ActualHeight / 2;
            }

            return clickedPoint.X < container.ActualWidth / 2;
        }

        /// <summary>
        /// Determines whether the clicked point is in the first part of the specified container (the half of the first half).
        /// </summary>
        public static bool IsInFirstPart(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            if (hasVerticalOrientation)
            {
                return clickedPoint.Y < container.ActualHeight / 4;
            }

            return clickedPoint.X < container.ActualWidth / 4;
        }

        /// <summary>
        /// Determines whether the clicked point is in the last part of the specified container (the half of the last half).
        /// </summary>
        public static bool IsInLastPart(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            if (hasVerticalOrientation)
            {
                return clickedPoint.Y > container.ActualHeight * 3 / 4;
            }

            return clickedPoint.X > container.ActualWidth * 3 / 4;
        }

        /// <summary>
        /// Determines whether the drag will actually start according to the mouse initial
        /// position and the minimum mouse movement allowed from this point.
        /// </summary>
        /// <param name="initialMousePosition">Mouse position when the left button is clicked.</param>
        /// <returns>True if the drag operation should start, false otherwise.</returns>
        public static bool IsDragMovementBigEnough(Point initialMousePosition, Point currentPosition)
        {
            return Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                   Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        public static bool IsDropDataTypeAllowed(object draggedItem, IEnumerable collectionSource)
        {
            if (draggedItem != null)
            {
                if (collectionSource != null)
                {
                    Type draggedType = draggedItem.GetType();
                    Type collectionType = collectionSource.GetType();
                    Type genericIListType = collectionType.GetInterface("IList`1");
                    if (genericIListType != null)
                    {
                        return genericIListType.GetGenericArguments()[0].IsAssignableFrom(draggedType);
                    }

                    return (typeof(IList).IsAssignableFrom(collectionType));
                }

                return true;
            }

            return false;
        }
    }
}
