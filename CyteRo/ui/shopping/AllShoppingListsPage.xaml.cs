/*
 * Shows every shopping list, loaded with all its items, using the page itself as the data context.
 * It keeps at most one thing selected across nested list boxes. The outer list box holds
 * departments, and each department's template holds a "deptEntriesItemsControl" list box of
 * entries. Picking a department clears every inner entry selection. Picking an entry clears the
 * department selection and the other departments' entry selections.
 */
using System;
using System.Collections.ObjectModel;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using CyteRo.source.shopping.enums;
using CyteRo.source.common.utility;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace CyteRo.ui.shopping
{
    public partial class AllShoppingListsPage : Page, INotifyPropertyChanged
    {
        public ObservableCollection<ShoppingListStore> ShoppingLists { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public AllShoppingListsPage()
        {
            // The lists are loaded and the first one selected before InitializeComponent, so the
            // first binding pass already sees them; an empty result leaves SelectedList null.
            ShoppingLists = ShoppingListDAO.GetAllShoppingLists(ShoppingListItemViewMode.AllItems);
            if (ShoppingLists.Count > 0)
            {
                SelectedList = ShoppingLists[0];
            }
            InitializeComponent();
            this.DataContext = this;
        }

        private ShoppingListStore _selectedList;
        public ShoppingListStore SelectedList
        {
            get { return _selectedList; }
            set
            {
                // Setting the same list again raises no notice.
                if (_selectedList != value)
                {
                    _selectedList = value;
                    NotifyPropertyChanged("SelectedList");
                }
            }
        }

        /// <summary>
        /// Runs when a department is picked in the outer list box. It clears the selected entry in
        /// each department's inner list box, so only the department stays selected. Departments
        /// with nothing to purchase are skipped, and a lookup that finds no inner list box is
        /// ignored.
        /// </summary>
        private void departmentListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ShoppingListDepartment)
            {
                foreach (ShoppingListDepartment dept in ((ItemsControl)sender).ItemsSource)
                {
                    if (dept.HasEntriesToPurchase)
                    {
                        ListBox deptEntriesItemsControl = (ListBox)CommonUtility.GetTemplatedControl((ItemsControl)sender, dept, "deptEntriesItemsControl");
                        if (deptEntriesItemsControl != null)
                        {
                            deptEntriesItemsControl.SelectedItem = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when an entry is picked in an inner list box. It walks up to the outer list box and
        /// clears the department selection there, then clears every other department's inner
        /// selection, so only the clicked entry remains selected.
        /// </summary>
        private void deptEntriesItemsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ListBox shoppingListsListBox = CommonUtility.FindAncestor<ListBox>(System.Windows.Media.VisualTreeHelper.GetParent((ListBox)sender));
                shoppingListsListBox.SelectedItem = null;

                // Maps the clicked element back to its department; the ReferenceEquals test below
                // leaves that department's own inner list box alone.
                ShoppingListDepartment dept = (ShoppingListDepartment)CommonUtility.GetItemFromContainer(shoppingListsListBox, (DependencyObject)e.OriginalSource);
                if (dept != null)
                {
                    foreach (ShoppingListDepartment otherDept in shoppingListsListBox.ItemsSource)
                    {
                        if (!ReferenceEquals(otherDept, dept) && otherDept.HasEntriesToPurchase)
                        {
                            ListBox otherDeptEntriesItemsControl = (ListBox)CommonUtility.GetTemplatedControl(shoppingListsListBox, otherDept, "deptEntriesItemsControl");
                            if (otherDeptEntriesItemsControl != null)
                            {
                                otherDeptEntriesItemsControl.SelectedItem = null;
                            }
                        }
                    }
                }
            }
        }
    }
}
