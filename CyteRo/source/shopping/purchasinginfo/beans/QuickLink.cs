/*
 * Holds one preset purchase unit offered as a choice: its label, unit parts, display text and,
 * when known, how many recipe units it holds.
 */
using System;
using CyteRo.source.common.beans;


namespace CyteRo.source.shopping.purchasinginfo.beans
{
    public class QuickLink
    {
        public String Name { get; set; }

        public String PurchaseUom { get; set; }

        public Quantity PurchaseScaleQty { get; set; }

        public String PurchaseScaleUom { get; set; }

        public double? QtyOfRecipeUomInPurchaseUom { get; set; }

        public String FullUomHandleEaches { get; set; }
    }
}
