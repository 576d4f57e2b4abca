/*
 * Holds a shopping-list entry source for a remind-me item with change notification for bound
 * views. Each setter stores a value and raises NotifyPropertyChanged only when the value actually
 * differs. ItemName and IngredientName also notify DisplayName, and DefaultPrice also notifies
 * DefaultPriceWithCurrency, because those computed properties depend on them. For editing,
 * SaveStateForEdit copies the editable fields into the Original* properties, and RevertChanges
 * writes them back through the setters. SaveStateForEdit therefore has to run before edits begin,
 * or a revert restores nulls.
 */
namespace CyteRo.source.shopping.shoppinglist.beans
{
    using System;
    using System.Text;

    using CyteRo.source.common.beans;
    using CyteRo.source.common.utility;
    using CyteRo.source.shopping.shoppinglist.interfaces;

    [Serializable]
    public class ShoppingListRemindMeItem : ShoppingListEntrySource
    {
        private string _id;
        private string _itemName;
        private string _ingredientID;
        private string _ingredientName;
        private string _departmentID;
        private string _departmentName;
        private Quantity _quantity;
        private double? _defaultPrice;

        /// <summary>
        /// The Original* properties are plain storage for the edit snapshot and raise no
        /// notifications themselves.
        /// </summary>
        public string ShoppingListEntrySourceRemindMeID { get; set; }
        public string ShoppingListEntryID { get; set; }
        public string OriginalItemName { get; set; }
        public string OriginalIngredientID { get; set; }
        public string OriginalIngredientName { get; set; }
        public string OriginalDepartmentID { get; set; }
        public string OriginalDepartmentName { get; set; }
        public double? OriginalDefaultPrice { get; set; }

        public string ID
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

        public string DisplayName
        {
            get
            {
                // An item linked to an ingredient shows the ingredient's name, and an unlinked one
                // shows its free-text item name.
                if (StringUtils.IsNotEmpty(this.IngredientID))
                {
                    return this.IngredientName;
                }
                else
                {
                    return this.ItemName;
                }
            }
        }

        public string ItemName
        {
            get { return _itemName; }
            set
            {
                if (_itemName != value)
                {
                    _itemName = value;
                    NotifyPropertyChanged("ItemName");
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public string IngredientID
        {
            get { return _ingredientID; }
            set 
            {
                if (_ingredientID != value)
                {
                    _ingredientID = value;
                    NotifyPropertyChanged("IngredientID");
                }
            }
        }

        public string IngredientName
        {
            get { return _ingredientName; }
            set
            {
                if (_ingredientName != value)
                {
                    _ingredientName = value;
                    NotifyPropertyChanged("IngredientName");
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public string DepartmentID
        {
            get { return _departmentID; }
            set
            {
                if (_departmentID != value)
                {
                    _departmentID = value;
                    NotifyPropertyChanged("DepartmentID");
                }
            }
        }

        public string DepartmentName
        {
            get { return _departmentName; }
            set
            {
                if (_departmentName != value)
                {
                    _departmentName = value;
                    NotifyPropertyChanged("DepartmentName");
                }
            }
        }

        public override Quantity OldQuantity { get; set; }
        public override Quantity Quantity
        {
            get { return _quantity; }
            set 
            {
                // The casts to object force a reference comparison, which bypasses any == overload
                // on Quantity. Assigning a new but equal-valued instance still counts as a change,
                // and the previous instance is kept in OldQuantity.
                if ((object)_quantity != (object)value)
                {
                    this.OldQuantity = _quantity;
                    _quantity = value;
                    NotifyPropertyChanged("Quantity");
                }
            }
        }

        public double? DefaultPrice
        {
            get { return _defaultPrice; }
            set
            {
                if (_defaultPrice != value)
                {
                    _defaultPrice = value;
                    NotifyPropertyChanged("DefaultPrice");
                    NotifyPropertyChanged("DefaultPriceWithCurrency");
                }
            }
        }

        public string DefaultPriceWithCurrency
        {
            get
            {
                StringBuilder priceText = new StringBuilder();
                // A null price gives an empty string. Otherwise the price is formatted fixed-point
                // with the culture's default decimals, so 3.5 with symbol "$" becomes "$3.50". The
                // symbol is skipped when the setting is empty.
                if (this.DefaultPrice != null)
                {
                    if (StringUtils.IsNotEmpty(Properties.Settings.Default.CurrencySymbol))
                    {
                        priceText.Append(Properties.Settings.Default.CurrencySymbol);
                    }
                    priceText.Append(String.Format("{0:f}", this.DefaultPrice));
                }
                return priceText.ToString();
            }
        }

        public override string EntrySourceText
        {
            get { return "Remind Me Item"; }
        }

        public string PopupTitleBarText
        {
            get
            {
                // An item with no display name yet is treated as new, so the popup reads "Add";
                // any name switches it to "Edit".
                if (StringUtils.IsEmpty(this.DisplayName))
                {
                    return "Add Remind Me Item";
                }
                else
                {
                    return "Edit Remind Me Item";
                }
            }
        }

        /// <summary>
        /// ID, Quantity and OldQuantity are not part of the snapshot, so RevertChanges leaves them
        /// as they are.
        /// </summary>
        public void SaveStateForEdit()
        {
            this.OriginalItemName = this.ItemName;
            this.OriginalIngredientID = this.IngredientID;
            this.OriginalIngredientName = this.IngredientName;
            this.OriginalDepartmentID = this.DepartmentID;
            this.OriginalDepartmentName = this.DepartmentName;
            this.OriginalDefaultPrice = this.DefaultPrice;
        }

        public void RevertChanges()
        {
            // Restoring through the setters raises change notifications for every field whose
            // value differs from the snapshot.
            this.ItemName = this.OriginalItemName;
            this.IngredientID = this.OriginalIngredientID;
            this.IngredientName = this.OriginalIngredientName;
            this.DepartmentID = this.OriginalDepartmentID;
            this.DepartmentName = this.OriginalDepartmentName;
            this.DefaultPrice = this.OriginalDefaultPrice;
        }
    }
}
