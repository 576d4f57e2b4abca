/*
 * Models one store on a shopping list for data binding, and keeps a running total of extended
 * prices for entries that need to be purchased. Assigning Entries rebuilds the total from scratch.
 * After that, collection add and remove events add or subtract each entry's extended price, and
 * each entry's ExtendedPrice change applies the difference between its old and new value. Every
 * total change goes through StoreExtendedPrice, which raises notifications for both the number and
 * its currency text. GroupEntriesByDepartment loads departments from the DAO, appends an "Other"
 * department, links each one back to this store and lets the DAO sort the entries into them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using CyteRo.source.common.beans;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.dao;
using System.Collections.Specialized;
using CyteRo.Properties;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    /// <summary>
    /// PropertyChanged is marked NonSerialized, so listeners are not written out along with the
    /// store.
    /// </summary>
    [Serializable]
    public class ShoppingListStore : INotifyPropertyChanged
    {
        private String _id;
        private String _shoppingListId;
        private String _name;
        private ObservableCollection<ShoppingListEntry> _entries;
        private ObservableCollection<ShoppingListDepartment> _entriesByDept;
        /// <summary>
        /// Null means that no purchasable entry with a known extended price has been counted yet.
        /// Otherwise it holds the running sum.
        /// </summary>
        private double? _storeExtendedPrice;
        private bool _isAll;
        private bool? _isGrocery;
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one listener is attached.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public String ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        public String Name
        {
            get { return _name; }
            set 
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public String ShoppingListID
        {
            get { return _shoppingListId; }
            set 
            {
                if (_shoppingListId != value)
                {
                    _shoppingListId = value;
                    NotifyPropertyChanged("ShoppingListID");
                }
            }
        }

        public bool IsAll
        {
            get { return _isAll; }
            set
            {
                if (_isAll != value)
                {
                    _isAll = value;
                    NotifyPropertyChanged("IsAll");
                }
            }
        }

        public bool? IsGrocery
        {
            get { return _isGrocery; }
            set
            {
                if (_isGrocery != value)
                {
                    _isGrocery = value;
                    NotifyPropertyChanged("IsGrocery");
                }
            }
        }

        /// <summary>
        /// The setter also raises StoreExtendedPriceWithCurrency because that text is derived from
        /// this value.
        /// </summary>
        public double? StoreExtendedPrice
        {
            get { return _storeExtendedPrice; }
            set 
            {
                if (_storeExtendedPrice != value)
                {
                    _storeExtendedPrice = value;
                    NotifyPropertyChanged("StoreExtendedPrice");
                    NotifyPropertyChanged("StoreExtendedPriceWithCurrency");
                }
            }
        }

        /// <summary>
        /// Returns an empty string while the total is null. Otherwise it writes the optional
        /// currency symbol followed by the total in "f" format. For example, a symbol "$" and a
        /// total of 12.5 give "$12.50" under a culture with two decimal digits.
        /// </summary>
        public string StoreExtendedPriceWithCurrency
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (StoreExtendedPrice != null)
                {
                    if (StringUtils.IsNotEmpty(Settings.Default.CurrencySymbol)) 
                    {
                        sb.Append(Settings.Default.CurrencySymbol);
                    }
                    sb.Append(String.Format("{0:f}", StoreExtendedPrice));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Counts entries that need to be purchased and whose Price, not ExtendedPrice, is null.
        /// For example, three such entries give "3 entries have no price", and a count of zero
        /// gives an empty string.
        /// </summary>
        public string CountOfEmptyPriceEntriesText
        {
            get
            {
                int count = 0;
                foreach (ShoppingListEntry listEntry in Entries)
                {
                    if (listEntry.NeedsPurchased)
                    {
                        if (listEntry.Price == null)
                        {
                            count++;
                        }
                    }
                }

                StringBuilder sb = new StringBuilder();
                if (count > 0)
                {
                    sb.Append(count);
                    sb.Append(" entries have no price");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The setter moves the collection handler from the old collection to the new one and then
        /// recomputes the total over the new entries.
        /// </summary>
        public ObservableCollection<ShoppingListEntry> Entries
        {
            get { return _entries; }
            set
            {
                if (_entries != value)
                {
                    if (_entries != null) 
                    {
                        _entries.CollectionChanged -= Entries_CollectionChanged;
                    }

                    _entries = value;

                    if (_entries != null)
                    {
                        _entries.CollectionChanged += Entries_CollectionChanged;
                    }

                    NotifyPropertyChanged("Entries");

                    // The total stays null unless some purchasable entry has an extended price.
                    // For example, purchasable entries priced 2.00, null and 3.50 give 5.50.
                    double? total = null;
                    foreach (ShoppingListEntry entry in _entries)
                    {
                        // Subscribes to each entry so that later ExtendedPrice edits adjust the
                        // total incrementally.
                        entry.PropertyChanged += entry_PropertyChanged;
                        if (entry.NeedsPurchased)
                        {
                            if (entry.ExtendedPrice != null)
                            {
                                if (entry.ExtendedPrice != null)
                                {
                                    if (total == null)
                                    {
                                        total = 0;
                                    }

                                    total = total + entry.ExtendedPrice;
                                }
                            }
                        }
                    }

                    // Assigned through the property so that both price notifications fire.
                    StoreExtendedPrice = total;
                    NotifyPropertyChanged("CountOfEmptyPriceEntriesText");
                }
            }
        }

        public ObservableCollection<ShoppingListDepartment> EntriesByDept
        {
            get { return _entriesByDept; }
            set 
            {
                if (_entriesByDept != value)
                {
                    _entriesByDept = value;
                    NotifyPropertyChanged("EntriesByDept");
                }
            }
        }

        /// <summary>
        /// Re-subscribes the collection handler and every entry handler. It should run after
        /// deserialization, because the totals are only kept current through these subscriptions.
        /// It assumes Entries is not null.
        /// </summary>
        public void OnDeserialization(Object sender)
        {
            Entries.CollectionChanged += Entries_CollectionChanged;
            foreach (ShoppingListEntry entry in Entries)
            {
                entry.PropertyChanged += entry_PropertyChanged;
            }
        }

        /// <summary>
        /// Going through the Entries setter subscribes the empty collection and leaves the total at
        /// null.
        /// </summary>
        public ShoppingListStore()
        {
            Entries = new ObservableCollection<ShoppingListEntry>();
            EntriesByDept = new ObservableCollection<ShoppingListDepartment>();
        }

        /// <summary>
        /// Replaces EntriesByDept with a fresh list from the DAO on each call, so any earlier
        /// grouping is dropped.
        /// </summary>
        public void GroupEntriesByDepartment()
        {
            EntriesByDept = ShoppingListDAO.GetShoppingListDepartments();

            ShoppingListDepartment otherDepartment = new ShoppingListDepartment();
            otherDepartment.DepartmentName = "Other";
            // The "Other" department with ID "-1" is appended last, after the departments loaded
            // from the DAO.
            otherDepartment.DepartmentID = "-1";

            EntriesByDept.Add(otherDepartment);
            foreach (ShoppingListDepartment dept in EntriesByDept)
            {
                // Each department gets a back-reference to this store before the DAO distributes
                // the entries.
                dept.Store = this;
            }
            ShoppingListDAO.GroupEntriesIntoDepartments(EntriesByDept, Entries);
        }

        /// <summary>
        /// Add events add the extended price of each new purchasable entry, and Remove events
        /// subtract it. Any other action only refreshes the count text.
        /// </summary>
        void Entries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add) 
            {
                foreach (ShoppingListEntry entry in e.NewItems)
                {
                    entry.PropertyChanged += entry_PropertyChanged;

                    if (entry.NeedsPurchased)
                    {
                        if (entry.ExtendedPrice != null)
                        {
                            if (entry.ExtendedPrice != null)
                            {
                                // The first priced entry turns a null total into 0 before its
                                // price is added.
                                if (StoreExtendedPrice == null)
                                {
                                    StoreExtendedPrice = 0;
                                }

                                StoreExtendedPrice = StoreExtendedPrice + entry.ExtendedPrice;
                            }
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (ShoppingListEntry entry in e.OldItems)
                {
                    entry.PropertyChanged -= entry_PropertyChanged;

                    if (entry.NeedsPurchased)
                    {
                        if (entry.ExtendedPrice != null)
                        {
                            if (entry.ExtendedPrice != null)
                            {
                                // A removal can leave the total at 0 rather than null. For
                                // example, 4.00 minus 4.00 gives 0, shown as "0.00".
                                if (StoreExtendedPrice == null)
                                {
                                    StoreExtendedPrice = 0;
                                }

                                StoreExtendedPrice = StoreExtendedPrice - entry.ExtendedPrice;
                            }
                        }
                    }
                }
            }

            NotifyPropertyChanged("CountOfEmptyPriceEntriesText");
        }

        /// <summary>
        /// Reacts only to ExtendedPrice changes and reads the previous value from the entry's
        /// OldExtendedPrice. Null values on either side count as 0. For example, an old value of
        /// null and a new value of 3.25 give a delta of 3.25.
        /// </summary>
        void entry_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (StringUtils.Equals(e.PropertyName, "ExtendedPrice")) 
            {
                ShoppingListEntry entry = (ShoppingListEntry) sender;
                double? oldEp = entry.OldExtendedPrice;
                double? newEp = entry.ExtendedPrice;

                if (oldEp == null)
                {
                    oldEp = 0;
                }

                if (newEp == null)
                {
                    newEp = 0;
                }

                double? delta = newEp - oldEp;

                // A zero delta leaves the total untouched, so a null total stays null.
                if (delta != 0)
                {
                    if (StoreExtendedPrice == null)
                    {
                        StoreExtendedPrice = 0;
                    }

                    StoreExtendedPrice = StoreExtendedPrice + delta;
                }

                // The count text is refreshed even when the delta is zero.
                NotifyPropertyChanged("CountOfEmptyPriceEntriesText");
            }
        }
    }
}
