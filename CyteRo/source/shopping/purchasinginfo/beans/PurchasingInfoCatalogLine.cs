/*
 * Holds one row of the purchasing catalog: an ingredient's purchase unit joined with one
 * conversion to a recipe unit, as filled by PurchasingInfoDAO.GetPurchasingConversions. The
 * computed properties turn the raw unit parts into display text. They fall back to Eaches when no
 * unit text exists and to Lots for bottomless conversions.
 */
using System;
using System.Linq;
using System.Text;

using CyteRo.source.common.utility;
using CyteRo.source.common.beans;

namespace CyteRo.source.shopping.purchasinginfo.beans
{
    public class PurchasingInfoCatalogLine
    {
        public String PurchasingUomID { get; set; }

        public String IngredientID {get; set;}

        public String IngredientName { get; set; }

        public Quantity PurchaseScaleQty { get; set; }

        public String PurchaseScaleUomID { get; set; }
        
        public String PurchaseScaleUom { get; set; }

        public String PurchaseUomID { get; set; }

        public String PurchaseUom { get; set; }

        public Boolean ConversionBottomless { get; set; }

        public String PurchasingConversionID { get; set; }

        /// <summary>
        /// Recipe units held in one purchase unit; null when the row stores no quantity.
        /// </summary>
        public double? RecipeQuantityInPurchase { get; set; }

        public Quantity RecipeScaleQty { get; set; }

        public String RecipeScaleUomID { get; set; }
        
        public String RecipeScaleUom { get; set; }

        public String RecipeUomID { get; set; }

        public String RecipeUom { get; set; }

        /// <summary>
        /// Joins scale quantity, scale unit and unit with spaces: scale qty 16, scale uom oz and
        /// uom can give "16 oz can". The quantity is printed only when a scale unit exists, and
        /// with no unit the text ends in a space.
        /// </summary>
        public String PurchaseFullUom
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                if (StringUtils.IsNotEmpty(PurchaseScaleUom))
                {
                    // Relies on Quantity's explicit conversion to String.
                    sb.Append((String)PurchaseScaleQty);
                    sb.Append(" ");
                    sb.Append(PurchaseScaleUom);
                    sb.Append(" ");
                }
                if (StringUtils.IsNotEmpty(PurchaseUom))
                {
                    sb.Append(PurchaseUom);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// An empty combined unit means no unit text was stored, and it is shown as Eaches.
        /// </summary>
        public String PurchaseFullUomHandleEaches
        {
            get
            {
                String rawVal = PurchaseFullUom;
                if (StringUtils.IsEmpty(rawVal))
                {
                    return "Eaches";
                }
                else
                {
                    return rawVal;
                }
            }
        }

        /// <summary>
        /// Builds the recipe-side text the same way as PurchaseFullUom, from the recipe scale and
        /// unit parts.
        /// </summary>
        public String RecipeFullUom
        {
            get
            {

                StringBuilder sb = new StringBuilder();

                if (StringUtils.IsNotEmpty(RecipeScaleUom))
                {
                    sb.Append((String)RecipeScaleQty);
                    sb.Append(" ");
                    sb.Append(RecipeScaleUom);
                    sb.Append(" ");
                }
                if (StringUtils.IsNotEmpty(RecipeUom))
                {
                    sb.Append(RecipeUom);
                }

                return sb.ToString();
            }
        }

        public String RecipeFullUomHandleEaches
        {
            get
            {
                String rawVal = RecipeFullUom;
                if (StringUtils.IsEmpty(rawVal))
                {
                    return "Eaches";
                }
                else
                {
                    return rawVal;
                }
            }
        }

        /// <summary>
        /// Bottomless takes priority over any stored quantity; with neither, the text is empty.
        /// </summary>
        public String RecipeQuantityInPurchaseDisplay
        {
            get
            {
                if (ConversionBottomless)
                {
                    return "Lots";
                }

                if (RecipeQuantityInPurchase != null)
                {
                    return RecipeQuantityInPurchase.ToString();
                }

                return "";
            }
        }
    }
}
