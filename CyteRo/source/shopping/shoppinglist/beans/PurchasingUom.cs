/*
 * Holds one way of buying an ingredient: a package unit (Uom), optionally qualified by a scale
 * quantity and scale unit, plus a default price. Each setter raises PropertyChanged only when the
 * value really changes. The price setter also notifies the derived price text. Display strings are
 * computed on every read: FullUom joins the scale and the unit, FullUomHandleEaches substitutes a
 * placeholder label when that text is empty, and DefaultPriceWithCurrency prefixes the configured
 * currency symbol. SaveStateForEdit must be called before editing for RevertChanges to restore the
 * price.
 */
using System;
using System.ComponentModel;
using System.Text;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;
using CyteRo.Properties;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    /// <summary>
    /// This is analogous to IngredientPortion but for purchasing.  It is the default way
    /// to purchase an ingredient.  Must have an Uom.
    /// </summary>
    public class PurchasingUom : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers the event field is null, so this check keeps the raise from
            // throwing a NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private String _id;
        public String ID 
        {
            get { return _id; }
            set
            {
                // Comparing before assigning keeps repeated writes of the same value from raising
                // a notification; every other setter in this class follows the same pattern.
                if (_id != value)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private String _ingredientID;
        public String IngredientID 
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

        private String _ingredientName;
        public String IngredientName
        {
            get { return _ingredientName; }
            set
            {
                if (_ingredientName != value)
                {
                    _ingredientName = value;
                    NotifyPropertyChanged("IngredientName");
                }
            }
        }

        /// <summary>
        /// The size of the package being purchased.
        /// </summary>
        private Quantity _scaleQty = new Quantity();
        /// <summary>
        /// The backing field starts as a fresh Quantity, so a new object has a non-null ScaleQty
        /// until something assigns one.
        /// </summary>
        public Quantity ScaleQty
        {
            get { return _scaleQty; }
            set
            {
                if (_scaleQty != value)
                {
                    _scaleQty = value;
                    NotifyPropertyChanged("ScaleQty");
                }
            }
        }

        private String _scaleUomID;
        public String ScaleUomID
        {
            get { return _scaleUomID; }
            set
            {
                if (_scaleUomID != value)
                {
                    _scaleUomID = value;
                    NotifyPropertyChanged("ScaleUomID");
                }
            }
        }

        private String _scaleUom;
        /// <summary>
        /// Holds the scale unit's display text separately from ScaleUomID; setting one does not
        /// change the other.
        /// </summary>
        public String ScaleUom
        {
            get { return _scaleUom; }
            set
            {
                if (_scaleUom != value)
                {
                    _scaleUom = value;
                    NotifyPropertyChanged("ScaleUom");
                }
            }
        }

        private String _uomID;
        public String UomID
        {
            get { return _uomID; }
            set
            {
                if (_uomID != value)
                {
                    _uomID = value;
                    NotifyPropertyChanged("UomID");
                }
            }
        }

        private String _uom;
        /// <summary>
        /// Display text of the package unit, kept apart from UomID in the same way as ScaleUom and
        /// ScaleUomID.
        /// </summary>
        public String Uom
        {
            get { return _uom; }
            set
            {
                if (_uom != value)
                {
                    _uom = value;
                    NotifyPropertyChanged("Uom");
                }
            }
        }

        /// <summary>
        /// This is the actual size that should be visible in the view mode.
        /// It returns the Uom formatted with spaces.
        /// <p/>
        /// 2 pound would be "2 lb".
        /// 3 wine bottle would be "3 wine bottle"
        /// </summary>
        public String FullUom
        {
            get {
                StringBuilder result = new StringBuilder();
                // The scale part is written only when a scale unit is present, so a row with just
                // a Uom yields that Uom alone, e.g. Uom "can" gives "can".
                if (StringUtils.IsNotEmpty(ScaleUom))
                {
                    // Uses Quantity's explicit conversion to String for the amount. With scale 2,
                    // ScaleUom "lb" and Uom "box" the result is "2 lb box"; with Uom empty it is
                    // "2 lb " including the trailing space.
                    result.Append((String)ScaleQty);
                    result.Append(" ");
                    result.Append(ScaleUom);
                    result.Append(" ");
                }
                if (StringUtils.IsNotEmpty(Uom))
                {
                    result.Append(Uom);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// This is for the one database row without a scaleUom.  What is that
        /// row?  Eaches like 7 cans of beans, or 3 bags of sugar.  These are so
        /// common, that we need a better UI than "enter 3, 1, and lb" for 3 bags
        /// of sugar.
        /// </summary>
        public String FullUomHandleEaches
        {
            get
            {
                String result = FullUom;
                // FullUom is empty only when both ScaleUom and Uom are empty as judged by
                // StringUtils, so only that case gets the label built from IngredientName.
                if (StringUtils.IsEmpty(result))
                {
                    return "Eaches (ie 3 " + IngredientName + ")";
                }
                else
                {
                    return result;
                }
            }
        }

        /// <summary>
        /// The default price, as a numeric.
        /// </summary>
        private double? _defaultPrice;
        public double? DefaultPrice
        {
            get { return _defaultPrice; }
            set
            {
                if (_defaultPrice != value)
                {
                    _defaultPrice = value;
                    NotifyPropertyChanged("DefaultPrice");
                    // DefaultPriceWithCurrency is derived from this value, so its listeners are
                    // told as well.
                    NotifyPropertyChanged("DefaultPriceWithCurrency");
                }
            }
        }
        
        public String DefaultPriceWithCurrency
        {
            get
            {
                StringBuilder result = new StringBuilder();
                // A null price gives an empty string, with no currency symbol.
                if (DefaultPrice.HasValue)
                {
                    if (StringUtils.IsNotEmpty(Settings.Default.CurrencySymbol))
                    {
                        result.Append(Settings.Default.CurrencySymbol);
                    }
                    // The "f" format prints fixed-point with the current culture's default decimal
                    // count, so 3.5 becomes "3.50" where that count is two; the symbol comes first
                    // with no space.
                    result.Append(String.Format("{0:f}", DefaultPrice));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Title bar of the popup.
        /// </summary>
        public String PopupTitleBarText
        {
            get
            {
                // Whether an ID is set picks the caption, so the same popup serves both adding and
                // editing.
                if (StringUtils.IsNotEmpty(ID))
                {
                    return "Edit Purchasing Uom";
                }
                else
                {
                    return "Add Purchasing Uom";
                }
            }
        }

        /// <summary>
        /// Snapshot of DefaultPrice only; no other field has a saved copy, so RevertChanges leaves
        /// them as edited. It starts null, so reverting without a prior SaveStateForEdit clears the
        /// price.
        /// </summary>
        private double? OriginalDefaultPrice;

        public void SaveStateForEdit()
        {
            OriginalDefaultPrice = DefaultPrice;
        }

        public void RevertChanges()
        {
            // Goes through the property setter, so DefaultPrice and DefaultPriceWithCurrency
            // notifications fire when the value actually changes.
            DefaultPrice = OriginalDefaultPrice;
        }
    }
}
