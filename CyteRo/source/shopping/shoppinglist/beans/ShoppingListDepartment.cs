/*
 * Groups shopping list entries under one department and reports whether any of them still needs
 * purchasing, which drives showing the department. It subscribes to each entry's PropertyChanged
 * as entries join or leave Entries. It re-raises HasEntriesToPurchase and HasNoEntriesToPurchase
 * when membership or an entry's NeedsPurchased changes. Because the constructor does not run
 * during deserialization, OnDeserialization wires the same handlers again.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using CyteRo.source.common.utility;
using System.Runtime.Serialization;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    /// <summary>
    /// Implements a department side of the UI.  That contains a series of ShoppingListEntry.
    /// 
    /// You add ShoppingListEntry to ShoppingListDepartment, which then tracks whether
    /// any of them still need to be purchased.
    /// </summary>
    [Serializable]
    public class ShoppingListDepartment : INotifyPropertyChanged, IDeserializationCallback
    {
        public String DepartmentName { get; set; }
        public String DepartmentID { get; set; }

        public ObservableCollection<ShoppingListEntry> Entries { get; set; }

        public ShoppingListStore Store { get; set; }

        public ShoppingListDepartment()
        {
            // The collection and its handler are set up here; assigning a different collection to
            // Entries later does not attach the handler to it.
            Entries = new ObservableCollection<ShoppingListEntry>();
            Entries.CollectionChanged += new NotifyCollectionChangedEventHandler(Entries_CollectionChanged);
        }

        public void OnDeserialization(Object sender)
        {
            // Formatter-based deserialization skips the constructor, so without this neither
            // collection nor entry changes would reach the handlers and the purchase flags would
            // not be re-raised.
            Entries.CollectionChanged += new NotifyCollectionChangedEventHandler(Entries_CollectionChanged);
            foreach (ShoppingListEntry entry in Entries)
            {
                entry.PropertyChanged += new PropertyChangedEventHandler(entry_PropertyChanged);
            }
        }

        private void Entries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove change subscriptions; other actions still raise the two
            // notifications below.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Object newEntry in e.NewItems)
                {
                    ((ShoppingListEntry)newEntry).PropertyChanged += new PropertyChangedEventHandler(entry_PropertyChanged);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Unsubscribing with a new delegate works because delegates to the same method on
                // the same instance compare equal.
                foreach (Object oldEntry in e.OldItems)
                {
                    ((ShoppingListEntry)oldEntry).PropertyChanged -= new PropertyChangedEventHandler(entry_PropertyChanged);
                }
            }
            // Raised for every collection change, since adding or removing an entry can flip
            // whether any still needs purchasing.
            NotifyPropertyChanged("HasEntriesToPurchase");
            NotifyPropertyChanged("HasNoEntriesToPurchase");
        }

        private void entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other entry properties are ignored because only NeedsPurchased feeds the two flags.
            if (StringUtils.Equals(e.PropertyName, "NeedsPurchased"))
            {
                NotifyPropertyChanged("HasEntriesToPurchase");
                NotifyPropertyChanged("HasNoEntriesToPurchase");
            }
        }

        /// <summary>
        /// Enables display of the department.
        /// </summary>
        public bool HasEntriesToPurchase
        {
            get
            {
                // Recomputed on every read and stops at the first entry needing purchase; an empty
                // department returns false, so HasNoEntriesToPurchase is true.
                foreach (ShoppingListEntry entry in Entries)
                {
                    if (entry.NeedsPurchased)
                    {
                        return true;
                    }
                }
                return false;            
            }
        }

        /// <summary>
        /// Enables display of the department.
        /// </summary>
        public bool HasNoEntriesToPurchase
        {
            get { return !HasEntriesToPurchase; }
        }

        /// <summary>
        /// Marked NonSerialized so subscribers, such as bound views, are not written out with the
        /// department.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
