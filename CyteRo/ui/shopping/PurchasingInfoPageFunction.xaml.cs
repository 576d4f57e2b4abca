/*
 * Page function where the user sets how a shopping-list ingredient is bought: a purchase unit with
 * optional scale (PurchasingUom), a conversion from the recipe unit to that purchase unit
 * (PurchasingConversion), and whether the ingredient is stocked. PropertyChanged events from both
 * objects are relayed as change notices for the page's computed properties, which the XAML binds
 * to through DataContext = this. Save validates the screen, stores the purchasing info and stocked
 * flag, copies the chosen units onto the ShoppingListEntry and returns true; if any step fails,
 * the page stays open. Closing can cancel leaving and go back when the caller flagged the shopping
 * list as changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.purchasinginfo.beans;
using CyteRo.source.shopping.shoppinglist.beans;

namespace CyteRo.ui.shopping
{
    public partial class PurchasingInfoPageFunction : PageFunction<bool>, INotifyPropertyChanged, IHandlesClosing
    {
        public ShoppingListEntry ShoppingListEntry { get; set; }
        public ObservableCollection<SelectItem<string>> Uoms { get; set; }
        public ObservableCollection<QuickLink> QuickLinks { get; set; }
        public PurchasingUom PurchasingUom { get; set; }
        public PurchasingConversion PurchasingConversion { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private bool _ingredientStocked;
        /// <summary>
        /// Set only by the first constructor; when true, Closing asks whether to go back to the
        /// shopping list.
        /// </summary>
        private bool _savedShoppingListChanged;

        /// <summary>
        /// Builds fresh purchasing objects seeded from the entry. The purchase unit gets the
        /// ingredient's ID and name, and the conversion gets the recipe unit and scale the entry is
        /// measured in.
        /// </summary>
        public PurchasingInfoPageFunction(ShoppingListEntry shoppingListEntry, bool isSavedShoppingListChanged)
        {
            _savedShoppingListChanged = isSavedShoppingListChanged;

            PurchasingUom purchasingUom = new PurchasingUom();
            purchasingUom.IngredientID = shoppingListEntry.IngredientID;
            purchasingUom.IngredientName = shoppingListEntry.IngredientName;

            PurchasingConversion conversion = new PurchasingConversion();
            conversion.IngredientID = shoppingListEntry.IngredientID;
            conversion.RecipeScaleQty = shoppingListEntry.ScaleQty;
            conversion.RecipeScaleUomID = shoppingListEntry.ScaleUomID;
            conversion.RecipeUomID = shoppingListEntry.UomID;
            Initialize(shoppingListEntry, purchasingUom, conversion);
        }

        /// <summary>
        /// Edits the given purchasing objects as they are; _savedShoppingListChanged stays false
        /// here, so Closing never prompts.
        /// </summary>
        public PurchasingInfoPageFunction(ShoppingListEntry shoppingListEntry, PurchasingUom purchasingUom, PurchasingConversion conversion)
        {
            Initialize(shoppingListEntry, purchasingUom, conversion);
        }

        /// <summary>
        /// DataContext, Uoms and QuickLinks are all set before InitializeComponent builds the
        /// bindings. The two change handlers are attached last.
        /// </summary>
        private void Initialize(ShoppingListEntry shoppingListEntry, PurchasingUom purchasingUom, PurchasingConversion conversion)
        {
            ShoppingListEntry = shoppingListEntry;
            this.DataContext = this;
            PurchasingUom = purchasingUom;
            PurchasingConversion = conversion;

            Uoms = CommonDAO.GetUoms();
            QuickLinks = PurchasingInfoDAO.GetPurchaseInfoQuickLinks(ShoppingListEntry);

            // The stocked flag is looked up only when the entry has an ingredient ID; otherwise it
            // stays false and IngredientNotStocked starts true.
            if (StringUtils.IsNotEmpty(ShoppingListEntry.IngredientID))
            {
                Ingredient ingredient = IngredientDAO.GetIngredient(ShoppingListEntry.IngredientID);
                IngredientStocked = ingredient.Stocked;
            }

            InitializeComponent();
            PurchasingUom.PropertyChanged += PurchasingUom_PropertyChanged;
            PurchasingConversion.PropertyChanged += PurchasingConversion_PropertyChanged;
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A new conversion quantity changes only the preview. IsBottomless also changes whether
        /// the conversion and quantity fields are needed.
        /// </summary>
        private void PurchasingConversion_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "QtyOfRecipeUomInPurchaseUom")
            {
                NotifyPropertyChanged("EntryPreview");
            }
            else if (e.PropertyName == "IsBottomless")
            {
                NotifyPropertyChanged("EntryPreview");
                NotifyPropertyChanged("IsPurchaseConversionInfoNeeded");
                NotifyPropertyChanged("IsPurchaseUomQtyInPurchaseNeeded");
            }
        }

        /// <summary>
        /// A change to the unit, scale unit or scale quantity can change every unit-derived
        /// property, so all six are announced again.
        /// </summary>
        private void PurchasingUom_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (StringUtils.Equals(e.PropertyName, "Uom") || StringUtils.Equals(e.PropertyName, "ScaleUom") || StringUtils.Equals(e.PropertyName, "ScaleQty"))
            {
                NotifyPropertyChanged("IsPurchaseUomScaleNeeded");
                NotifyPropertyChanged("IsPurchaseConversionInfoNeeded");
                NotifyPropertyChanged("IsPurchaseUomQtyInPurchaseNeeded");
                NotifyPropertyChanged("EntryPreview");
                NotifyPropertyChanged("FullPurchaseUom");
                NotifyPropertyChanged("PurchaseUomQtyInPurchaseLabelText");
            }
        }

        private bool IsPurchasingUomSelected
        {
            get { return StringUtils.IsNotEmpty(PurchasingUom.Uom); }
        }

        /// <summary>
        /// True when a purchase unit is chosen but the conversion cannot be inferred. The getter
        /// has a side effect. If unit, scale unit and scale quantity all match the entry's, it sets
        /// the conversion to 1. If the entry has no scale and its unit equals the purchase scale
        /// unit, it sets the conversion to the purchase scale quantity. Example: an entry in "oz"
        /// bought as a "16 oz bag" gives 16.
        /// </summary>
        public bool IsPurchaseConversionInfoNeeded
        {
            get
            {
                bool returnValue = false;
                if (IsPurchasingUomSelected)
                {
                    if (StringUtils.EqualsIgnoreCase(PurchasingUom.Uom, ShoppingListEntry.Uom) && StringUtils.EqualsIgnoreCase(PurchasingUom.ScaleUom, ShoppingListEntry.ScaleUom) && PurchasingUom.ScaleQty.Equals(ShoppingListEntry.ScaleQty))
                    {
                        PurchasingConversion.QtyOfRecipeUomInPurchaseUom = 1D;
                    }
                    else if (StringUtils.IsEmpty(ShoppingListEntry.ScaleUom) && ShoppingListEntry.ScaleQty == null && StringUtils.IsNotEmpty(PurchasingUom.ScaleUom) && StringUtils.EqualsIgnoreCase(ShoppingListEntry.Uom, PurchasingUom.ScaleUom) && PurchasingUom.ScaleQty != null)
                    {
                        PurchasingConversion.QtyOfRecipeUomInPurchaseUom = PurchasingUom.ScaleQty;
                    }
                    else
                    {
                        returnValue = true;
                    }
                }
                return returnValue;
            }
        }

        /// <summary>
        /// The quantity-per-purchase prompt shows only when a conversion is needed and the item is
        /// not bottomless; ValidateScreen uses the same test.
        /// </summary>
        public bool IsPurchaseUomQtyInPurchaseNeeded
        {
            get
            {
                return IsPurchaseConversionInfoNeeded && !PurchasingConversion.IsBottomless;
            }
        }

        public bool IsPurchaseUomScaleNeeded
        {
            get { return IsPurchasingUomSelected; }
        }

        /// <summary>
        /// Builds the question for the conversion box. The leading sentence about the recipes is
        /// added only when the entry has a recipe unit ID.
        /// </summary>
        public string PurchaseUomQtyInPurchaseLabelText
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                if (StringUtils.IsNotEmpty(ShoppingListEntry.UomID))
                {
                    sb.Append("The recipes above measure the ");
                    sb.Append(ShoppingListEntry.IngredientName);
                    sb.Append(" in ");
                    sb.Append(ShoppingListEntry.FullUomHandleEaches);
                    sb.Append(".  ");

                }
                sb.Append("How many ");
                sb.Append(ShoppingListEntry.FullUomHandleEaches);
                sb.Append(" are in a ");
                sb.Append(FullPurchaseUom);
                sb.Append("?");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads as purchase count, then scale quantity, scale unit and unit when present, then the
        /// ingredient name. For example, count 2, scale 16, scale unit "oz" and unit "bag" give "2
        /// 16 oz bag " followed by the name.
        /// </summary>
        public string EntryPreview
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (ShoppingListEntry != null)
                {

                    sb.Append(PreviewPurchaseQuantity);
                    sb.Append(" ");

                    if (PurchasingUom.ScaleQty != null && PurchasingUom.ScaleQty.HasValue)
                    {
                        sb.Append(PurchasingUom.ScaleQty);
                        sb.Append(" ");
                    }
                    if (StringUtils.IsNotEmpty(PurchasingUom.ScaleUom))
                    {
                        sb.Append(PurchasingUom.ScaleUom);
                        sb.Append(" ");
                    }
                    if (StringUtils.IsNotEmpty(PurchasingUom.Uom))
                    {
                        sb.Append(PurchasingUom.Uom);
                        sb.Append(" ");
                    }
                    sb.Append(ShoppingListEntry.IngredientName);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Number of purchase units to buy. It is 1 when the entry has no needed quantity or the
        /// item is bottomless. When a conversion is set, it is the needed quantity divided by the
        /// conversion and rounded up; otherwise it is the needed quantity itself. Example: need 20,
        /// 16 per unit gives Ceiling(1.25) = 2.
        /// </summary>
        private double PreviewPurchaseQuantity
        {
            get
            {
                double previewPurchaseQty = 1;
                Double? neededQtyRounded = ShoppingListEntry.NeedPurchaseQuantityRounded;
                if (neededQtyRounded != null)
                {
                    if (PurchasingConversion.IsBottomless)
                    {
                        previewPurchaseQty = 1;
                    }
                    else if (PurchasingConversion.QtyOfRecipeUomInPurchaseUom != null)
                    {
                        previewPurchaseQty = Math.Ceiling(neededQtyRounded.Value / PurchasingConversion.QtyOfRecipeUomInPurchaseUom.Value);
                    }
                    else
                    {
                        previewPurchaseQty = ShoppingListEntry.NeedPurchaseQuantityRounded.Value;
                    }
                }
                return previewPurchaseQty;
            }
        }

        public string FullPurchaseUom
        {
            get { return PurchasingUom.FullUom; }
        }

        public bool IngredientStocked
        {
            get { return _ingredientStocked; }
            set
            {
                if (_ingredientStocked != value)
                {
                    _ingredientStocked = value;
                    NotifyPropertyChanged("IngredientStocked");
                    NotifyPropertyChanged("IngredientNotStocked");
                }
            }
        }

        /// <summary>
        /// Inverse of IngredientStocked for binding; setting it flips the stocked flag, which
        /// raises both notices.
        /// </summary>
        public bool IngredientNotStocked
        {
            get { return !IngredientStocked; }
            set { IngredientStocked = !value; }
        }

        public bool RecipeSourcesExist
        {
            get { return ShoppingListEntry.SourceList != null && ShoppingListEntry.SourceList.Count > 0; }
        }

        /// <summary>
        /// When the conversion quantity is required but empty, this marks its text box invalid by
        /// hand, so the check below reports it along with any binding errors. One dialog covers all
        /// errors, and the method returns false.
        /// </summary>
        private bool ValidateScreen()
        {
            if (IsPurchaseUomQtyInPurchaseNeeded)
            {
                if (!PurchasingConversion.QtyOfRecipeUomInPurchaseUom.HasValue && !PurchasingConversion.IsBottomless)
                {
                    BindingExpression b = qtyOfRecipeUomInPurchaseUomTextBox.GetBindingExpression(TextBox.TextProperty);
                    ValidationError e = new System.Windows.Controls.ValidationError(new System.Windows.Controls.ExceptionValidationRule(), b, "Please enter how many " + ShoppingListEntry.FullUomHandleEaches + " are in a " + PurchasingUom.FullUom, null);
                    Validation.MarkInvalid(b, e);
                }
            }
            if (!CommonUtility.IsValid(this))
            {
                DialogUtility.Show("Errors Found", "Errors Found", "Please fix all fields highlighted in red and then try saving again.", DialogUtility.DialogButtons.OK, DialogUtility.DialogIcon.None);
                return false;
            }

            return true;
        }

        private void saveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
            // Moving focus to the combo box and back makes the focused control lose focus, so a
            // binding that updates on lost focus pushes its pending text before validation reads
            // the values.
            IInputElement currentInput = Keyboard.FocusedElement;
            purchaseUomComboBox.Focus();
            if (currentInput != null)
                currentInput.Focus();

            if (!ValidateScreen())
            {
                return;
            }

            // Each store stops the save on failure and leaves the page open; the entry itself is
            // changed only after both stores succeed.
            if (!PurchasingInfoDAO.SavePurchasingInfo(PurchasingUom, PurchasingConversion))
            {
                return;
            }

            if (!IngredientDAO.SaveStocked(ShoppingListEntry.IngredientID, IngredientStocked))
            {
                return;
            }

            // Copies the saved purchase unit onto the entry and clears its missing-unit flag, so
            // the shopping list reflects the choice.
            ShoppingListEntry.PurchaseUomID = PurchasingUom.ID;
            ShoppingListEntry.ScaleQty = PurchasingUom.ScaleQty;
            ShoppingListEntry.ScaleUom = PurchasingUom.ScaleUom;
            ShoppingListEntry.ScaleUomID = PurchasingUom.ScaleUomID;
            ShoppingListEntry.Uom = PurchasingUom.Uom;
            ShoppingListEntry.UomID = PurchasingUom.UomID;
            ShoppingListEntry.RecipePurchaseUomMissing = false;

            // A stocked ingredient counts as fully on hand via a copy of the source quantity;
            // otherwise the on-hand quantity becomes zero.
            if (IngredientStocked)
            {
                ShoppingListEntry.OnHandQuantity = ShoppingListEntry.SourceQuantity.Copy();
            }
            else
            {
                ShoppingListEntry.OnHandQuantity = new Quantity(0D);
            }

            // Ends the page function and hands true back to the calling page.
            OnReturn(new ReturnEventArgs<bool>(true));
        }

        /// <summary>
        /// Copies the clicked quick link's unit, scale quantity and scale unit into the purchase
        /// unit being edited.
        /// </summary>
        private void QuickLinkHyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            QuickLink ql = (QuickLink)CommonUtility.GetItemFromContainer(quickLinksItemsControl, (DependencyObject)e.OriginalSource);
            PurchasingUom.Uom = ql.PurchaseUom;
            PurchasingUom.ScaleQty = ql.PurchaseScaleQty;
            PurchasingUom.ScaleUom = ql.PurchaseScaleUom;
        }

        /// <summary>
        /// If the caller flagged the shopping list as changed and the user answers Yes, this
        /// cancels the close and navigates back so the list can be saved. Answering No, or an
        /// unflagged list, lets the close go ahead.
        /// </summary>
        public void Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_savedShoppingListChanged && DialogUtility.DialogResult.Yes == DialogUtility.Show("Shopping List In Progress", "Shopping List In Progress", "You are currently working on a shopping list.  Do you want to go back and save it?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None))
            {
                e.Cancel = true;
                NavigationService.GoBack();
            }
        }
    }
}
