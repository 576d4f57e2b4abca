/*
 * Reads and writes per-store prices for one shopping list item in grocery_store_pricing, keyed by
 * purchasing unit and/or remind-me ID. GetStorePrice fetches the price at the entry's own store.
 * GetStorePrices lists every store with its price, or none, for the item. SavePricing replaces the
 * item's prices in one transaction: it clears them, inserts the entry's own store price, then
 * inserts each priced row of AllStorePrices and sends storeless rows to the item's default price.
 * Errors are logged through LogUtility and returned as null, an empty or partial list, or false
 * rather than thrown.
 */
using CyteRo.source.common.utility;
using CyteRo.source.common.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.shoppinglist.dao;

using System;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyteRo.source.shopping.grocery.dao {
	class GroceryStorePricingDAO {
		/// <summary>
		/// Every member is static, so the constructor is private and nothing creates instances.
		/// </summary>
		private GroceryStorePricingDAO() {
		}
		
		public static double? GetStorePrice(ShoppingListEntry entry) {
			// Stays null when the entry has no store, has neither key, has no matching row, or the
			// query throws.
			double? storePrice = null;
			if( entry.Store != null && StringUtils.IsNotEmpty(entry.Store.ID) ) {
				// With neither key the query would match any price at the store, so no query is
				// run.
				if( StringUtils.IsNotEmpty(entry.PurchaseUomID) || StringUtils.IsNotEmpty(entry.RemindMeID) ) {
					try {
						StringBuilder sb = new StringBuilder();
						sb.Append("select price ");
						sb.Append("from grocery_store_pricing ");
						sb.Append("where store_id = @store_id ");
						// Each key clause is added only when that key is non-empty, under the same
						// test that adds its parameter below, so the SQL and the parameter list
						// stay in step.
						if( StringUtils.IsNotEmpty(entry.PurchaseUomID) ) {
							sb.Append("  and purchasing_uom_id = @purchasing_uom_id ");
						}
						if( StringUtils.IsNotEmpty(entry.RemindMeID) ) {
							sb.Append("  and remind_me_id = @remind_me_id ");
						}
						
						using(SQLiteConnection conn = CommonUtility.GetConnection()) {
							using(SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
								cmd.Parameters.Add(new SQLiteParameter("@store_id", entry.Store.ID));
								if( StringUtils.IsNotEmpty(entry.PurchaseUomID) ) {
									cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", entry.PurchaseUomID));
								}
								if( StringUtils.IsNotEmpty(entry.RemindMeID) ) {
									cmd.Parameters.Add(new SQLiteParameter("@remind_me_id", entry.RemindMeID));
								}

								using(SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
									// Only the first row is read; the query has no order by, so if
									// several rows match, which price is returned is not fixed.
									if( reader.Read() ) {
										storePrice = reader.GetDouble("price");
									}
								}
							}
						}
					} catch(Exception ex) {
						LogUtility.ProcessError(ex);
					}
				}
			}

			return storePrice;
		}
		
		/// <summary>
		/// The left outer join keeps one row per store even where no price exists, because the key
		/// conditions sit in the ON clause rather than a WHERE. Example: three stores with only one
		/// priced give three rows, two with a null Price. If neither key is set, only store_id
		/// joins, so a store appears once per pricing row it has. Rows are ordered by
		/// preference_order, then case-insensitive name.
		/// </summary>
		public static ObservableCollection<StorePrice> GetStorePrices(ShoppingListEntry entry) {
			ObservableCollection<StorePrice> storePrices = new ObservableCollection<StorePrice>();

			try {
				StringBuilder sb = new StringBuilder();
				sb.Append("select gsp.pricing_id pricing_id, ");
				sb.Append("       gs.store_id store_id, ");
				sb.Append("       gs.store_name store_name, ");
				sb.Append("       gsp.purchasing_uom_id purchasing_uom_id, ");
				sb.Append("       gsp.remind_me_id remind_me_id, ");
				sb.Append("       gsp.price price ");
				sb.Append("from grocery_stores gs ");
				sb.Append("left outer join grocery_store_pricing gsp ");
				sb.Append("     on gs.store_id = gsp.store_id ");
				if( StringUtils.IsNotEmpty(entry.PurchaseUomID) ) {
					sb.Append("  and gsp.purchasing_uom_id = @purchasing_uom_id ");
				}
				if( StringUtils.IsNotEmpty(entry.RemindMeID) ) {
					sb.Append("  and gsp.remind_me_id = @remind_me_id ");
				}
				sb.Append("order by gs.preference_order, lower(gs.store_name) ");
				
				using(SQLiteConnection conn = CommonUtility.GetConnection()) {
					using(SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
						if( StringUtils.IsNotEmpty(entry.PurchaseUomID) ) {
							cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", entry.PurchaseUomID));
						}
						if( StringUtils.IsNotEmpty(entry.RemindMeID) ) {
							cmd.Parameters.Add(new SQLiteParameter("@remind_me_id", entry.RemindMeID));
						}

						using(SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
							while( reader.Read() ) {
								StorePrice storePrice = new StorePrice();
								storePrice.ID = reader.GetString("pricing_id");
								storePrice.StoreID = reader.GetString("store_id");
								storePrice.StoreName = reader.GetString("store_name");
								storePrice.PurchasingUomID = reader.GetString("purchasing_uom_id");
								storePrice.RemindMeID = reader.GetString("remind_me_id");
								// Read as nullable because stores without a matching price come
								// back with a null price column.
								storePrice.Price = reader.GetNullableDouble("price");
	
								storePrices.Add(storePrice);
							}
						}
					}
				}
			} catch(Exception ex) {
				// Rows read before an exception stay in the returned collection.
				LogUtility.ProcessError(ex);
			}
			
			return storePrices;
		}
		
		/// <summary>
		/// Deletes the item's prices across all stores, matching by purchasing unit when set,
		/// otherwise by remind-me ID. It runs in the caller's transaction, so a later rollback
		/// restores the rows.
		/// </summary>
		private static bool ClearStorePrices(SQLiteTransaction trans, ShoppingListEntry entry) {
			try {
				StringBuilder sb = new StringBuilder();
				sb.Append("delete ");
				sb.Append("from grocery_store_pricing ");
				if( StringUtils.IsNotEmpty(entry.PurchaseUomID) ) {
					sb.Append("where purchasing_uom_id = @purchasing_uom_id; ");
				} else if( StringUtils.IsNotEmpty(entry.RemindMeID) ) {
					sb.Append("where remind_me_id = @remind_me_id ");
				}
				
				string sql = sb.ToString();
				using(SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql, trans.Connection, trans)) {
					cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", entry.PurchaseUomID));
					cmd.Parameters.Add(new SQLiteParameter("@remind_me_id", entry.RemindMeID));
					cmd.ExecuteNonQuery();
				}
				
				return true;
			} catch(Exception ex) {
				LogUtility.ProcessError(ex);
				return false;
			}
		}
		
		/// <summary>
		/// The new row's key comes from CommonDAO.GetNewID inside the same transaction; any ID
		/// already on storePrice is ignored.
		/// </summary>
		private static bool InsertStorePrice(SQLiteTransaction trans, StorePrice storePrice) {
			try {
				StringBuilder sb = new StringBuilder();
				sb.Append("insert into grocery_store_pricing (");
				sb.Append("     pricing_id, store_id, purchasing_uom_id, ");
				sb.Append("     remind_me_id, price) ");
				sb.Append("values (");
				sb.Append("     @pricing_id, @store_id, @purchasing_uom_id, ");
				sb.Append("     @remind_me_id, @price) ");
				
				string newID = CommonDAO.GetNewID(trans, "grocery_store_pricing", "pricing_id");
				using(SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
					cmd.Parameters.Add(new SQLiteParameter("@pricing_id", newID));
					cmd.Parameters.Add(new SQLiteParameter("@store_id", storePrice.StoreID));
					cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", storePrice.PurchasingUomID));
					cmd.Parameters.Add(new SQLiteParameter("@remind_me_id", storePrice.RemindMeID));
					cmd.Parameters.Add(new SQLiteParameter("@price", storePrice.Price));
					cmd.ExecuteNonQuery();
				}
				
				return true;
			} catch(Exception ex) {
				LogUtility.ProcessError(ex);
				return false;
			}
		}
		
		public static bool SavePricing(ShoppingListEntry entry) {
			bool returnValue = true;
			try {
				using(SQLiteConnection conn = CommonUtility.GetConnection()) {
					using(SQLiteTransaction trans = conn.BeginTransaction()) {
						// Clearing first makes the inserts below replace the item's prices instead
						// of adding to them.
						returnValue = ClearStorePrices(trans, entry);
						
						if( returnValue ) {
							// entry.Store.ID is read unchecked here, so callers must set Store
							// whenever StorePrice is set.
							if( entry.StorePrice != null ) {
								StorePrice storePrice = new StorePrice();
								storePrice.StoreID = entry.Store.ID;
								storePrice.PurchasingUomID = entry.PurchaseUomID;
								storePrice.RemindMeID = entry.RemindMeID;
								storePrice.Price = entry.StorePrice;
								returnValue = InsertStorePrice(trans, storePrice);
							}
						}
						
						// The loop runs even after an earlier failure, but it only ever sets
						// returnValue to false, so that failure still ends in a rollback.
						foreach(StorePrice storePrice in entry.AllStorePrices) {
							// Rows with a store get an insert unless their price is null; rows
							// without a store carry the item's default price, saved through the
							// purchasing info or remind-me DAO. Every row is for this entry's item.
							storePrice.PurchasingUomID = entry.PurchaseUomID;
							storePrice.RemindMeID = entry.RemindMeID;
							if( StringUtils.IsNotEmpty(storePrice.StoreID) ) {
								// If the store price is NOT null AND it is an insert failure
								if( storePrice.Price != null && !InsertStorePrice(trans, storePrice) ) {
									returnValue = false;
									// Stops at the first failed write; the remaining rows are not
									// attempted.
									break;
								}
							} else if( StringUtils.IsNotEmpty(storePrice.PurchasingUomID) ) {
								// The default price is written onto the in-memory entry before the
								// update, and it stays changed there even if the transaction rolls
								// back.
								entry.DefaultPrice = storePrice.Price;
								if( !PurchasingInfoDAO.UpdateDefaultPrice(trans, entry) ) {
									returnValue = false;
									break;
								}
							} else if( StringUtils.IsNotEmpty(storePrice.RemindMeID) ) {
								entry.DefaultPrice = storePrice.Price;
								if( !RemindMeItemDAO.UpdateDefaultPrice(trans, entry) ) {
									returnValue = false;
									break;
								}
							}
						}
						
						// Commits only if the clear and every write succeeded; otherwise
						// everything is undone, including the delete.
						if( returnValue ) {
							trans.Commit();
						} else {
							trans.Rollback();
						}
					}
				}
			} catch(Exception ex) {
				LogUtility.ProcessError(ex);
				// An exception, for example while opening the connection, is reported as false
				// like any other failure.
				returnValue = false;
			}
			
			return returnValue;
		}
	}
}
