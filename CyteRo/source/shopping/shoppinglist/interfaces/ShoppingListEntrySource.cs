using System;
using System.ComponentModel;
using CyteRo.source.common.beans;

namespace CyteRo.source.shopping.shoppinglist.interfaces
{
    /// <summary>
    /// Something that adds to a shopping list entry: an ingredient of a planned recipe or meal, or a
    /// remind-me item. A source sets OldQuantity to its previous Quantity before it raises "Quantity",
    /// so the entry can apply the difference.
    /// </summary>
    [Serializable]
    public abstract class ShoppingListEntrySource : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract Quantity OldQuantity { get; set; }

        public abstract Quantity Quantity { get; set; }

        public abstract String EntrySourceText { get; }

        /// <summary>
        /// The day of the planned meal the source comes from.
        /// </summary>
        public DateTime PlannedDate { get; set; }

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
