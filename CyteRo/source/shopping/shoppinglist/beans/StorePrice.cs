/*
 * Holds one store's price for an item, tied to a store, a purchasing unit and a remind-me item.
 */
namespace CyteRo.source.shopping.shoppinglist.beans
{
    using System;

    [Serializable]
    public class StorePrice
    {
        public string ID { get; set; }
        public string StoreID { get; set; }
        public string StoreName { get; set; }
        public string PurchasingUomID { get; set; }
        public string RemindMeID { get; set; }
        /// <summary>
        /// The price is nullable, so a store can be listed without a known price.
        /// </summary>
        public double? Price { get; set; }
    }
}
