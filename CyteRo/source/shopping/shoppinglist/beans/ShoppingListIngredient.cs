/*
 * Models a serializable shopping-list entry backed by an ingredient, with its IDs, name, stock
 * flag, department, units and two quantities. Assigning a different Quantity object moves the
 * previous one into OldQuantity and raises a change notification. FullUom builds a display label
 * from the scale quantity and the units.
 */
using System;
using System.Linq;
using System.Text;
using CyteRo.source.shopping.shoppinglist.interfaces;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    [Serializable]
    public class ShoppingListIngredient : ShoppingListEntrySource
    {
        public String ShoppingListEntryID { get; set; }

        public String IngredientID { get; set; }

        public String IngredientName { get; set; }

        public Boolean IngredientStocked { get; set; }

        public override Quantity OldQuantity { get; set; }

        private Quantity _quantity;
        public override Quantity Quantity 
        { 
            get { return _quantity; }
            set
            {
                // Only references are compared, so assigning an equal but distinct Quantity still
                // counts as a change.
                if (!Object.ReferenceEquals(_quantity, value))
                {
                    // The old value must be captured before the field is overwritten; the
                    // constructor's first assignment leaves OldQuantity null.
                    OldQuantity = _quantity;
                    _quantity = value;
                    NotifyPropertyChanged("Quantity");
                }
            }
        }

        public Quantity ScaleQty { get; set; }

        public String ScaleUomID { get; set; }

        public String ScaleUom { get; set; }

        public String UomID { get; set; }

        public String Uom { get; set; }

        public String DepartmentID { get; set; }

        public ShoppingListIngredient() : base()
        {
            Quantity = new Quantity();
            ScaleQty = new Quantity();
        }

        public override String EntrySourceText 
        {
            get
            {
                return IngredientName;
            }
        }

        public String FullUom
        {
            get
            {
                StringBuilder returnSB = new StringBuilder();
                // For example, ScaleQty 2, ScaleUom "lb" and Uom "bag" give "2 lb bag". With no
                // ScaleUom the result is just "bag". With no Uom the result ends in a space.
                if (StringUtils.IsNotEmpty(ScaleUom))
                {
                    returnSB.Append((String)ScaleQty);
                    returnSB.Append(" ");
                    returnSB.Append(ScaleUom);
                    returnSB.Append(" ");
                }
                if (StringUtils.IsNotEmpty(Uom))
                {
                    returnSB.Append(Uom);
                }
                return returnSB.ToString();
            }
        }
    }
}
