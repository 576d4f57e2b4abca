using System;
using System.ComponentModel;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    /// <summary>
    /// Represents the conversion of a purchasing uom to a recipe uom.
    /// The "scale" portion is the variable part of the purchasing uom,
    /// which indicates what size package you are purchasing.
    /// 
    /// The recipe conversions do not have a scale, or they have a fixed
    /// scale.  So a recipe conversion from Tbs to pint will have fixed
    /// scale set to 1.  A recipe conversion from "clove to ounces" has
    /// the fixed scale of 0.25 because 4 cloves = 1 ounce.
    ///
    /// You make purchasing conversions in the pantry module.  For example,
    /// you buy "box" of powdered sugar which measures as 2 pints.  To represent
    /// two pounds of powdered sugar, you would have a "Conversion" entry
    /// which converts from "box" to "pint" with a scale of 2.  Then when we
    /// want to know how many boxes of powdered sugar we will need when we
    /// make 4 pints of frosting, we simply divide to get 2 boxes. 
    /// </summary>
    public class PurchasingConversion : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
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
                // Setters raise PropertyChanged only when the value actually changes, so assigning
                // the current value again notifies nothing.
                if (_id != value)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }
        
        private String _purchasingUomID;
        public String PurchasingUomID
        {
            get { return _purchasingUomID; }
            set
            {
                if (_purchasingUomID != value)
                {
                    _purchasingUomID = value;
                    NotifyPropertyChanged("PurchasingUomID");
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

        private Quantity _recipeScaleQty;
        public Quantity RecipeScaleQty
        {
            get { return _recipeScaleQty; }
            set
            {
                // This comparison goes through Quantity's equality operators, which compare
                // references unless Quantity defines its own.
                if (_recipeScaleQty != value)
                {
                    _recipeScaleQty = value;
                    NotifyPropertyChanged("RecipeScaleQty");
                }
            }
        }

        private String _recipeScaleUomID;
        public String RecipeScaleUomID
        {
            get { return _recipeScaleUomID; }
            set
            {
                if (_recipeScaleUomID != value)
                {
                    _recipeScaleUomID = value;
                    NotifyPropertyChanged("RecipeScaleUomID");
                }
            }
        }

        private String _recipeUomID;
        public String RecipeUomID
        {
            get { return _recipeUomID; }
            set
            {
                if (_recipeUomID != value)
                {
                    _recipeUomID = value;
                    NotifyPropertyChanged("RecipeUomID");
                }
            }
        }

        /// <summary>
        /// This is nullable, so null stands for no amount entered, which is distinct from zero.
        /// </summary>
        private double? _qtyOfRecipeUomInPurchaseUom;
        public double? QtyOfRecipeUomInPurchaseUom
        {
            get { return _qtyOfRecipeUomInPurchaseUom; }
            set
            {
                if (_qtyOfRecipeUomInPurchaseUom != value)
                {
                    _qtyOfRecipeUomInPurchaseUom = value;
                    NotifyPropertyChanged("QtyOfRecipeUomInPurchaseUom");
                }
            }
        }

        /// <summary>
        /// IsBottomless and IsNotBottomless are two views of the one _bottomless field. Either
        /// setter raises both names so bindings to either side refresh together.
        /// </summary>
        public bool IsBottomless
        {
            get { return _bottomless; }
            set
            {
                if (_bottomless != value)
                {
                    _bottomless = value;
                    NotifyPropertyChanged("IsBottomless");
                    NotifyPropertyChanged("IsNotBottomless");
                }
            }
        }
        public bool IsNotBottomless
        {
            get { return !_bottomless; }
            set
            {
                // This compares the inverted field, so nothing is raised when the requested state
                // already holds. Setting IsNotBottomless to true stores false.
                if (!_bottomless != value)
                {
                    _bottomless = !value;
                    NotifyPropertyChanged("IsBottomless");
                    NotifyPropertyChanged("IsNotBottomless");
                }
            }
        }

        /// <summary>
        /// This defaults to false, so a new conversion reports IsNotBottomless as true until it is
        /// set.
        /// </summary>
        private bool _bottomless;
    }
}
