/*
 * Holds a grocery store record and a per-item store preference; the preference matches a shopping
 * list entry by the first key it has set, checked in the order purchasing unit, ingredient,
 * remind-me ID.
 */
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.beans;

using System;
using System.Windows;

namespace CyteRo.source.shopping.grocery.beans {
	[Serializable]
	public class GroceryStore {
		public string Name { get; set; }
		public string ID { get; set; }
		public int? PreferenceOrder { get; set; }
		
		/// <summary>
		/// When StringUtils.IsEmpty reports the name as empty, the edit popup is titled for a new
		/// store; any name makes it an edit.
		/// </summary>
		public string PopupTitleBarText {
			get {
				if( StringUtils.IsEmpty(Name) ) {
		        	return "New Store";
		        } else {
		        	return "Edit Store";
		        }
			}
		}
	}
	
	public class StoreIngredientPreference {
		public string IngredientID { get; set; }
		public string PurchasingUomID { get; set; }
		public string RemindMeID { get; set; }
		
		public string PreferredStoreID { get; set; }
		public string LessPreferredStoreID { get; set; }
		
		/// <summary>
		/// Only the first key set on this preference is compared: with PurchasingUomID set, a
		/// different unit returns false even when IngredientID would match. With no key set,
		/// nothing matches.
		/// </summary>
		public bool Matches(ShoppingListEntry entry) {
			if( StringUtils.IsNotEmpty(this.PurchasingUomID) ) {
				if( StringUtils.IsNotEmpty(entry.PurchaseUomID) && this.PurchasingUomID == entry.PurchaseUomID ) {
					return true;
				}
			} else if( StringUtils.IsNotEmpty(this.IngredientID) ) {
				if( StringUtils.IsNotEmpty(entry.IngredientID) && this.IngredientID == entry.IngredientID ) {
					return true;
				}
			} else if( StringUtils.IsNotEmpty(this.RemindMeID) ) {
				if( StringUtils.IsNotEmpty(entry.RemindMeID) && this.RemindMeID == entry.RemindMeID ) {
					return true;
				}
			}
			
			return false;
		}
	}
}
