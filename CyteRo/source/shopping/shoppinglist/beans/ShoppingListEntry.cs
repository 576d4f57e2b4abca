/*
 * Models one shopping-list line that merges several sources, recipe ingredients and remind-me
 * items, into a single purchasable entry with quantities, prices and display text. Adding or
 * removing sources through SourceList fires a collection handler that keeps running totals of the
 * required quantity and of the quantity already stocked, and each source's later quantity changes
 * are folded in as differences. The amount to buy is the required total minus the stocked total,
 * rounded up, and it is multiplied by the store price, or else the default price, to give the
 * extended price. The store price is refetched from GroceryStorePricingDAO whenever the purchase
 * UOM, the remind-me ID, the store or that store's ID changes. Every setter raises change
 * notifications for the computed properties that depend on it, and changes that affect the
 * extended price first record its previous value in OldExtendedPrice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.interfaces;
using sourceQuantity = CyteRo.source.common.beans.Quantity;
using CyteRo.source.shopping.grocery.dao;

namespace CyteRo.source.shopping.shoppinglist.beans
{
	/// <summary>
	/// Represents a line item on the shopping list.
	/// </summary>
	[Serializable]
	public class ShoppingListEntry : INotifyPropertyChanged, IDeserializationCallback
	{
		#region Holding Variables and Their Getters/Setters
		/// <summary>
		/// Display name used in the entry text and as the fallback in FullUomHandleEaches.
		/// </summary>
		private string _ingredientName;
		public string IngredientName
		{
			get
			{
				return _ingredientName;
			}
			set
			{
				if (_ingredientName != value)
				{
					_ingredientName = value;
					// Computed text properties have no setters of their own, so each one built
					// from the name is announced here for bindings to refresh.
					NotifyPropertyChanged("IngredientName");
					NotifyPropertyChanged("FullUom");
					NotifyPropertyChanged("FullUomHandleEaches");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
				}
			}
		}

		/// <summary>
		/// Starts as an empty Quantity rather than null; InitializeFrom may replace it with the
		/// ingredient's value.
		/// </summary>
		private sourceQuantity _scaleQty = new sourceQuantity();
		public sourceQuantity ScaleQty
		{
			get
			{
				return _scaleQty;
			}
			set
			{
				if (_scaleQty != value)
				{
					_scaleQty = value;
					NotifyPropertyChanged("ScaleQty");
					NotifyPropertyChanged("FullUom");
					NotifyPropertyChanged("FullUomHandleEaches");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
				}
			}
		}

		/// <summary>
		/// Identifier matched by CanAdd and Equals; unlike ScaleUom it feeds no display text, so
		/// only its own name is announced.
		/// </summary>
		private string _scaleUomID;
		public string ScaleUomID
		{
			get
			{
				return _scaleUomID;
			}
			set
			{
				if (_scaleUomID != value)
				{
					_scaleUomID = value;
					NotifyPropertyChanged("ScaleUomID");
				}
			}
		}

		private string _scaleUom;
		public string ScaleUom
		{
			get
			{
				return _scaleUom;
			}
			set
			{
				if (_scaleUom != value)
				{
					_scaleUom = value;
					NotifyPropertyChanged("ScaleUom");
					NotifyPropertyChanged("FullUom");
					NotifyPropertyChanged("FullUomHandleEaches");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
				}
			}
		}

		/// <summary>
		/// Matched by CanAdd when merging recipe ingredients; only its own change is raised because
		/// the display text uses Uom.
		/// </summary>
		private string _uomID;
		public string UomID
		{
			get
			{
				return _uomID;
			}
			set
			{
				if (_uomID != value)
				{
					_uomID = value;
					NotifyPropertyChanged("UomID");
				}
			}
		}

		private string _uom;
		public string Uom
		{
			get
			{
				return _uom;
			}
			set
			{
				if (_uom != value)
				{
					_uom = value;
					NotifyPropertyChanged("Uom");
					NotifyPropertyChanged("FullUom");
					NotifyPropertyChanged("FullUomHandleEaches");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
				}
			}
		}

		/// <summary>
		/// Set to true by each AddSource call for a recipe ingredient and compared in Equals.
		/// </summary>
		private bool _recipePurchaseUomMissing = false;
		public bool RecipePurchaseUomMissing
		{
			get
			{
				return _recipePurchaseUomMissing;
			}
			set
			{
				if (_recipePurchaseUomMissing != value)
				{
					_recipePurchaseUomMissing = value;
					NotifyPropertyChanged("RecipePurchaseUomMissing");
				}
			}
		}

		private string _ingredientID;
		public string IngredientID
		{
			get
			{
				return _ingredientID;
			}
			set
			{
				if (_ingredientID != value)
				{
					_ingredientID = value;
					NotifyPropertyChanged("IngredientID");
				}
			}
		}

		/// <summary>
		/// Part of what the store price lookup uses, so a change refetches the price through the
		/// StorePrice setter.
		/// </summary>
		private string _purchaseUomID;
		public string PurchaseUomID
		{
			get
			{
				return _purchaseUomID;
			}
			set
			{
				if (_purchaseUomID != value)
				{
					_purchaseUomID = value;
					NotifyPropertyChanged("PurchaseUomID");
					LoadStorePrice();
				}
			}
		}

		/// <summary>
		/// Assigned from the first remind-me source; a change also refetches the store price and
		/// makes the pricing editors visible.
		/// </summary>
		private string _remindMeID;
		public string RemindMeID
		{
			get
			{
				return _remindMeID;
			}
			set
			{
				if (_remindMeID != value)
				{
					_remindMeID = value;
					NotifyPropertyChanged("RemindMeID");
					LoadStorePrice();
				}
			}
		}

		private string _departmentID;
		public string DepartmentID
		{
			get
			{
				return _departmentID;
			}
			set
			{
				if (_departmentID != value)
				{
					_departmentID = value;
					NotifyPropertyChanged("DepartmentID");
				}
			}
		}

		private string _departmentName;
		public string DepartmentName
		{
			get
			{
				return _departmentName;
			}
			set
			{
				if (_departmentName != value)
				{
					_departmentName = value;
					NotifyPropertyChanged("DepartmentName");
				}
			}
		}

		private bool _completed;
		public bool IsCompleted
		{
			get
			{
				return _completed;
			}
			set
			{
				if (_completed != value)
				{
					_completed = value;
					NotifyPropertyChanged("IsCompleted");
				}
			}
		}

		/// <summary>
		/// Fallback price, used by Price only when StorePrice is null.
		/// </summary>
		private double? _defaultPrice;
		public double? DefaultPrice
		{
			get
			{
				return _defaultPrice;
			}
			set
			{
				if (_defaultPrice != value)
				{
					// Must run before the field changes, because ExtendedPrice reads the current
					// price; afterwards OldExtendedPrice holds the total as it was before this
					// assignment.
					SaveCurrentExtendedPrice();
					
					_defaultPrice = value;
					NotifyPropertyChanged("DefaultPrice");
					NotifyPropertyChanged("Price");
					NotifyPropertyChanged("PriceWithCurrency");
					NotifyPropertyChanged("PriceWithCurrencyAndUom");
					NotifyPropertyChanged("ExtendedPrice");
					NotifyPropertyChanged("ExtendedPriceWithCurrency");
				}
			}
		}

		/// <summary>
		/// Price for the selected store as returned by GroceryStorePricingDAO; null means no
		/// store-specific price, letting DefaultPrice apply.
		/// </summary>
		private double? _storePrice;
		public double? StorePrice
		{
			get
			{
				return _storePrice;
			}
			set
			{
				if (_storePrice != value)
				{
					SaveCurrentExtendedPrice();

					_storePrice = value;
					NotifyPropertyChanged("StorePrice");
					NotifyPropertyChanged("Price");
					NotifyPropertyChanged("PriceWithCurrency");
					NotifyPropertyChanged("PriceWithCurrencyAndUom");
					NotifyPropertyChanged("ExtendedPrice");
					NotifyPropertyChanged("ExtendedPriceWithCurrency");
				}
			}
		}

		/// <summary>
		/// Store price wins over the default: with StorePrice 2.50 and DefaultPrice 3.00 the result
		/// is 2.50; with only the default set it is 3.00; with neither it is null.
		/// </summary>
		public double? Price
		{
			get
			{
				double? price = null;
				if (StorePrice != null)
				{
					price = StorePrice;
				}
				else if (DefaultPrice != null)
				{
					price = DefaultPrice;
				}
				return price;
			}
		}

		/// <summary>
		/// Empty string when Price is null; otherwise the configured currency symbol, if any,
		/// followed by the price in fixed-point format with the culture's default number of
		/// decimals.
		/// </summary>
		public string PriceWithCurrency
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				double? price = Price;
				if (price != null)
				{
					if (StringUtils.IsNotEmpty(Properties.Settings.Default.CurrencySymbol))
					{
						sb.Append(Properties.Settings.Default.CurrencySymbol);
					}
					sb.Append(String.Format("{0:f}", price));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Adds "/" and the UOM only when there is a price to show, so with symbol "$", price 2.5
		/// and Uom "lb" the result is "$2.50/lb", and with no price it is empty.
		/// </summary>
		public string PriceWithCurrencyAndUom
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				string priceWithCurrency = PriceWithCurrency;
				if (StringUtils.IsNotEmpty(priceWithCurrency))
				{
					sb.Append(priceWithCurrency);
					if (StringUtils.IsNotEmpty(Uom))
					{
						sb.Append("/");
						sb.Append(Uom);
					}
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Uses the rounded-up quantity, so a need of 2.5 units at 1.20 costs 3 × 1.20 = 3.60; null
		/// when there is no positive source quantity or no price.
		/// </summary>
		public double? ExtendedPrice
		{
			get
			{
				double? quantity = NeedPurchaseQuantityRounded;
				double? price = Price;
				if (quantity == null || price == null)
				{
					return null;
				}
				else
				{
					return quantity * price;
				}
			}
		}

		/// <summary>
		/// Snapshot of ExtendedPrice taken just before a price or quantity change, letting code
		/// reacting to the following notifications compare old and new totals.
		/// </summary>
		public double? OldExtendedPrice { get; set; }
		private void SaveCurrentExtendedPrice()
		{
			OldExtendedPrice = ExtendedPrice;
		}


		public string ExtendedPriceWithCurrency
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				double? extendedPrice = ExtendedPrice;
				if (extendedPrice != null)
				{
					if (StringUtils.IsNotEmpty(Properties.Settings.Default.CurrencySymbol))
					{
						sb.Append(Properties.Settings.Default.CurrencySymbol);
					}
					sb.Append(String.Format("{0:f}", extendedPrice));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Store whose prices are looked up; the entry listens to it so a change of the store's ID
		/// reloads the price.
		/// </summary>
		private ShoppingListStore _store;
		public ShoppingListStore Store
		{
			get
			{
				return _store;
			}
			set
			{
				if (_store != value)
				{
					// Detach from the previous store first so it no longer triggers price reloads
					// for this entry.
					if (_store != null)
					{
						_store.PropertyChanged -= store_PropertyChanged;
					}
					_store = value;
					if (_store != null)
					{
						_store.PropertyChanged += store_PropertyChanged;
					}
					NotifyPropertyChanged("Store");
					// Runs after the new store is wired so the lookup uses the new store.
					LoadStorePrice();
				}
			}
		}

		/// <summary>
		/// Only an "ID" change matters; other store property changes leave the price as is.
		/// </summary>
		private void store_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (StringUtils.Equals(e.PropertyName, "ID"))
			{
				LoadStorePrice();
			}
		}

		private void LoadStorePrice()
		{
			// Goes through the StorePrice setter, so when the fetched value differs the old
			// extended price is saved and the price notifications are raised; an equal value
			// changes nothing.
			StorePrice = GroceryStorePricingDAO.GetStorePrice(this);
		}

		/// <summary>
		/// Every source merged into this entry; the setter is private so the collection, and the
		/// handler attached to it, are only replaced by this class.
		/// </summary>
		private ObservableCollection<ShoppingListEntrySource> _sourceList;
		public ObservableCollection<ShoppingListEntrySource> SourceList
		{
			get
			{
				return _sourceList;
			}
			private set
			{
				if (_sourceList != value)
				{
					_sourceList = value;
					NotifyPropertyChanged("SourceList");
				}
			}
		}

		/// <summary>
		/// Filled by BeginEdit with other stores' prices plus a "Default" row for the pricing
		/// editor.
		/// </summary>
		private ObservableCollection<StorePrice> _allStorePrices;
		public ObservableCollection<StorePrice> AllStorePrices
		{
			get
			{
				return _allStorePrices;
			}
			private set
			{
				if (_allStorePrices != value)
				{
					_allStorePrices = value;
					NotifyPropertyChanged("AllStorePrices");
				}
			}
		}

		/// <summary>
		/// Both totals start at zero so the collection handler can add to them; _onHandQuantity
		/// counts only stocked recipe ingredients, _sourceQuantity counts every source with a
		/// quantity.
		/// </summary>
		private sourceQuantity _onHandQuantity = new sourceQuantity(0);
		private sourceQuantity _sourceQuantity = new sourceQuantity(0);

		public bool OriginalNeedsPurchased { get; set; }
		public double? OriginalNeedPurchaseQuantityRounded { get; set; }
		public double? OriginalStorePrice { get; set; }

		public bool IsCarryOver { get; set; }
		public string LockedStoreID { get; set; }

		#endregion

		#region Ctors, InitializeFrom Methods, and AddSource Methods
		/// <summary>
		/// The handler is attached right after the list is created so every source added later
		/// updates the totals; setting a non-null Store first also triggers a price lookup.
		/// </summary>
		public ShoppingListEntry(ShoppingListStore store)
			: base()
		{
			Store = store;

			SourceList = new ObservableCollection<ShoppingListEntrySource>();
			SourceList.CollectionChanged += SourceList_CollectionChanged;
		}

		/// <summary>
		/// Only Add and Remove change the totals: each added source is subscribed for later
		/// quantity changes and, when it has a quantity, adds it to SourceQuantity and, if it is a
		/// stocked recipe ingredient, to OnHandQuantity; removal reverses both. Example: adding a
		/// stocked 2 and an unstocked 3 gives source 5 and on hand 2, so 3 need buying.
		/// </summary>
		private void SourceList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (ShoppingListEntrySource source in e.NewItems)
				{
					source.PropertyChanged += source_PropertyChanged;
					// Sources without a quantity value are still subscribed but leave both totals
					// unchanged.
					if (source.Quantity != null && source.Quantity.HasValue)
					{
						SourceQuantity += source.Quantity;
						ShoppingListRecipeIngredient ingredient = source as ShoppingListRecipeIngredient;
						if (ingredient != null && ingredient.IngredientStocked)
						{
							OnHandQuantity += source.Quantity;
						}
					}
				}
			}
			else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
			{
				foreach (ShoppingListEntrySource source in e.OldItems)
				{
					// Unsubscribe so a removed source's later edits no longer alter this entry's
					// totals.
					source.PropertyChanged -= source_PropertyChanged;
					if (source.Quantity != null && source.Quantity.HasValue)
					{
						SourceQuantity -= source.Quantity;
						ShoppingListRecipeIngredient ingredient = source as ShoppingListRecipeIngredient;
						if (ingredient != null && ingredient.IngredientStocked)
						{
							OnHandQuantity -= source.Quantity;
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies only the change in a source's quantity, taken as Quantity minus OldQuantity, so
		/// the running totals stay consistent without re-summing the list; a source going from 2 to
		/// 5 adds 3 to SourceQuantity and, if stocked, to OnHandQuantity.
		/// </summary>
		private void source_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (StringUtils.Equals(e.PropertyName, "Quantity"))
			{
				// Saved before the totals change so OldExtendedPrice reflects the amount before
				// the edit.
				SaveCurrentExtendedPrice();

				ShoppingListEntrySource source = (ShoppingListEntrySource)sender;
				sourceQuantity diff = source.Quantity - source.OldQuantity;
				SourceQuantity += diff;

				ShoppingListRecipeIngredient ingredient = source as ShoppingListRecipeIngredient;
				if (ingredient != null && ingredient.IngredientStocked)
				{
					OnHandQuantity += diff;
				}

				// Raised again after both totals are updated, so listeners see the final state
				// rather than the state between the two assignments.
				NotifyPropertyChanged("SourceQuantity");
				NotifyPropertyChanged("NeedPurchaseQuantity");
				NotifyPropertyChanged("NeedPurchaseQuantityRounded");
				NotifyPropertyChanged("NeedsPurchased");
				NotifyPropertyChanged("DoesntNeedPurchased");
				NotifyPropertyChanged("EntryTextNoQuantity");
				NotifyPropertyChanged("EntryTextSourceQuantity");
				NotifyPropertyChanged("EntryText");
				NotifyPropertyChanged("ExtendedPrice");
				NotifyPropertyChanged("ExtendedPriceWithCurrency");
			}
		}


		/// <summary>
		/// Same wiring as the store-only constructor, then the entry copies its identity from the
		/// ingredient before the ingredient becomes its first source.
		/// </summary>
		public ShoppingListEntry(ShoppingListStore store, ShoppingListIngredient initialIngredient)
		{
			Store = store;
			
			SourceList = new ObservableCollection<ShoppingListEntrySource>();
			SourceList.CollectionChanged += SourceList_CollectionChanged;

			InitializeFrom(initialIngredient);
			AddSource(initialIngredient);
		}

		/// <summary>
		/// Same pattern for a remind-me item; AddSource here sets RemindMeID, which loads the store
		/// price when the ID changes.
		/// </summary>
		public ShoppingListEntry(ShoppingListStore store, ShoppingListRemindMeItem initialRemindMeItem)
		{
			Store = store;

			SourceList = new ObservableCollection<ShoppingListEntrySource>();
			SourceList.CollectionChanged += SourceList_CollectionChanged;

			InitializeFrom(initialRemindMeItem);
			AddSource(initialRemindMeItem);
		}

		/// <summary>
		/// Copies the ingredient's identity and units, then clears DefaultPrice and PurchaseUomID
		/// so no price from an earlier state stays attached.
		/// </summary>
		public void InitializeFrom(ShoppingListIngredient initialIngredient)
		{
			IngredientID = initialIngredient.IngredientID;
			IngredientName = initialIngredient.IngredientName;
			DepartmentID = initialIngredient.DepartmentID;
			ScaleQty = initialIngredient.ScaleQty;
			ScaleUomID = initialIngredient.ScaleUomID;
			ScaleUom = initialIngredient.ScaleUom;
			UomID = initialIngredient.UomID;
			Uom = initialIngredient.Uom;

			DefaultPrice = null;
			PurchaseUomID = null;
		}

		/// <summary>
		/// Only identity, name, department and default price are copied; unit fields stay unset,
		/// which is what CanAdd for remind-me items expects.
		/// </summary>
		public void InitializeFrom(ShoppingListRemindMeItem initialRemindMeItem)
		{
			IngredientID = initialRemindMeItem.IngredientID;
			IngredientName = initialRemindMeItem.DisplayName;
			DepartmentID = initialRemindMeItem.DepartmentID;

			DefaultPrice = initialRemindMeItem.DefaultPrice;
		}

		/// <summary>
		/// A recipe ingredient merges only when ingredient, UOM and scale UOM identifiers match and
		/// the scale quantities are both null or equal, e.g. two "16 oz can" lines of one
		/// ingredient merge but a "16 oz can" and an "8 oz can" do not.
		/// </summary>
		public bool CanAdd(ShoppingListIngredient ingredient)
		{
			return (StringUtils.Equals(IngredientID, ingredient.IngredientID)
				&& StringUtils.Equals(UomID, ingredient.UomID)
				&& StringUtils.Equals(ScaleUomID, ingredient.ScaleUomID)
				&& (ScaleQty == null && ingredient.ScaleQty == null || ScaleQty != null && ScaleQty.Equals(ingredient.ScaleQty)));
		}

		/// <summary>
		/// A remind-me item merges only into an entry of the same ingredient that carries no UOM or
		/// scale data.
		/// </summary>
		public bool CanAdd(ShoppingListRemindMeItem remindMeItem)
		{
			return (IngredientID == remindMeItem.IngredientID
				&& StringUtils.IsEmpty(UomID) && StringUtils.IsEmpty(ScaleUomID) && StringUtils.IsEmpty(ScaleQty));
		}

		public void AddSource(ShoppingListIngredient ingredient)
		{
			// The first source clears the purchase UOM, which reloads the store price if it was
			// set; later sources are checked with CanAdd and a mismatch is reported in an error
			// dialog.
			if (SourceList.Count == 0)
			{
				PurchaseUomID = null;
			}
			else if (!CanAdd(ingredient))
			{
				DialogUtility.ShowError("Recipe ingredient " + ingredient.EntrySourceText + " cannot be added to shopping list entry " + EntryText +
					" because the purchasing UOM states or values do not match!");
			}
		
			SourceList.Add(ingredient);

			// Set after each recipe ingredient is added.
			RecipePurchaseUomMissing = true;
		}

		public void AddSource(ShoppingListRemindMeItem remindMeItem)
		{
			// The first remind-me source supplies RemindMeID; later ones leave it unchanged.
			if (SourceList.Count == 0)
			{
				RemindMeID = remindMeItem.ID;
			}

			SourceList.Add(remindMeItem);
		}
		#endregion

		#region Additional Calculated Properties
		/// <summary>
		/// Running total of every source's quantity, kept by the collection and source handlers
		/// rather than recomputed.
		/// </summary>
		public sourceQuantity SourceQuantity
		{
			get
			{
				return _sourceQuantity;
			}
			set
			{
				if (_sourceQuantity != value)
				{
					SaveCurrentExtendedPrice();
					
					_sourceQuantity = value;
					NotifyPropertyChanged("SourceQuantity");
					NotifyPropertyChanged("NeedPurchaseQuantity");
					NotifyPropertyChanged("NeedPurchaseQuantityRounded");
					NotifyPropertyChanged("NeedsPurchased");
					NotifyPropertyChanged("DoesntNeedPurchased");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
					NotifyPropertyChanged("ExtendedPrice");
					NotifyPropertyChanged("ExtendedPriceWithCurrency");
				}
			}
		}

		/// <summary>
		/// Part of SourceQuantity already in stock; also set directly by
		/// NeedPurchaseQuantityRounded's setter when the amount to buy is edited.
		/// </summary>
		public sourceQuantity OnHandQuantity
		{
			get
			{
				return _onHandQuantity;
			}
			set
			{
				if (_onHandQuantity != value)
				{
					SaveCurrentExtendedPrice();
					
					_onHandQuantity = value;
					NotifyPropertyChanged("OnHandQuantity");
					NotifyPropertyChanged("NeedPurchaseQuantity");
					NotifyPropertyChanged("NeedPurchaseQuantityRounded");
					NotifyPropertyChanged("NeedsPurchased");
					NotifyPropertyChanged("DoesntNeedPurchased");
					NotifyPropertyChanged("EntryTextNoQuantity");
					NotifyPropertyChanged("EntryTextSourceQuantity");
					NotifyPropertyChanged("EntryText");
					NotifyPropertyChanged("ExtendedPrice");
					NotifyPropertyChanged("ExtendedPriceWithCurrency");
				}
			}
		}

		/// <summary>
		/// Null unless the source total is positive, otherwise source minus on-hand rounded up,
		/// e.g. source 2.5 and on-hand 1 give ceiling(1.5) = 2.
		/// </summary>
		public double? NeedPurchaseQuantityRounded
		{
			get
			{
				if (SourceQuantity > 0)
				{
					double? qty = (SourceQuantity - OnHandQuantity);
					return Math.Ceiling(qty.Value);
				}
				return null;
			}
			// Stores the edited amount indirectly by recomputing on-hand as source minus the new
			// value: with source 5, setting 2 makes on-hand 3; setting null makes on-hand equal to
			// the source, so nothing needs buying.
			set
			{
				SaveCurrentExtendedPrice();

				if (value == null)
				{
					OnHandQuantity = SourceQuantity;
				}
				else
				{
					sourceQuantity needPurchaseQty = new sourceQuantity();
					// The new value is parsed into a Quantity through its formatted text so it can
					// be subtracted from SourceQuantity.
					needPurchaseQty.FormattedValue = value.Value.ToString();
					OnHandQuantity = SourceQuantity - needPurchaseQty;
				}

				NotifyPropertyChanged("NeedPurchaseQuantityRounded");
				NotifyPropertyChanged("ExtendedPrice");
				NotifyPropertyChanged("ExtendedPriceWithCurrency");
			}
		}

		/// <summary>
		/// Unrounded counterpart of NeedPurchaseQuantityRounded.
		/// </summary>
		public double? NeedPurchaseQuantity
		{
			get
			{
				if (SourceQuantity != null)
				{
					return SourceQuantity - OnHandQuantity;
				}
				return null;
			}
		}

		/// <summary>
		/// An entry whose source total is zero counts as needing purchase; otherwise the rounded
		/// need must be above zero, and a null need compares as false.
		/// </summary>
		public bool NeedsPurchased
		{
			get
			{
				if(SourceQuantity == 0 || NeedPurchaseQuantityRounded > 0)
				{
					return true;
				}
				return false;
			}
		}

		public bool DoesntNeedPurchased
		{
			get
			{
				return !NeedsPurchased;
			}
		}

		/// <summary>
		/// Joins FullUom and the name with one space, leaving out the unit part when it is empty.
		/// </summary>
		public string EntryTextNoQuantity
		{
			get
			{
				StringBuilder entryText = new StringBuilder();
				if (StringUtils.IsNotEmpty(FullUom))
				{
					entryText.Append(FullUom);
					entryText.Append(" ");
				}
				entryText.Append(IngredientName);
				return entryText.ToString();
			}
		}

		/// <summary>
		/// Prefixes the unrounded formatted source total when it has a value.
		/// </summary>
		public string EntryTextSourceQuantity
		{
			get
			{
				StringBuilder entryText = new StringBuilder();
				if (SourceQuantity.HasValue)
				{
					entryText.Append(SourceQuantity.FormattedValue);
					entryText.Append(" ");
				}
				entryText.Append(EntryTextNoQuantity);
				return entryText.ToString();
			}
		}

		/// <summary>
		/// Prefixes the rounded amount to buy: need 3, FullUom "lb" and name "Apples" give "3 lb
		/// Apples".
		/// </summary>
		public string EntryText
		{
			get
			{
				StringBuilder entryText = new StringBuilder();
				if (NeedPurchaseQuantityRounded != null)
				{
					entryText.Append(NeedPurchaseQuantityRounded);
					entryText.Append(" ");
				}
				entryText.Append(EntryTextNoQuantity);
				return entryText.ToString();
			}
		}

		/// <summary>
		/// Produces a string with the Scale QTY (possibly empty string),
		/// the Scale UOM (possibly empty string), and the UOM (possibly empty string)
		/// all space-separated without leading or trailing whitespace and with only
		/// one space between each element
		/// </summary>
		public string FullUom
		{
			get
			{
				// ScaleQty is written only alongside a non-empty ScaleUom, so ScaleQty 16,
				// ScaleUom "oz" and Uom "can" give "16 oz can".
				StringBuilder fullUom = new StringBuilder();
				if (StringUtils.IsNotEmpty(ScaleUom))
				{
					fullUom.Append(ScaleQty);
					fullUom.Append(" ");
					fullUom.Append(ScaleUom);
					fullUom.Append(" ");
				}
				if (StringUtils.IsNotEmpty(Uom))
				{
					fullUom.Append(Uom);
				}
				return fullUom.ToString();
			}
		}

		/// <summary>
		/// If FullUom is empty string or null return IngredientName instead
		/// </summary>
		public string FullUomHandleEaches
		{
			get
			{
				string fullUom = FullUom;
				if (StringUtils.IsEmpty(fullUom))
				{
					return IngredientName;
				}
				return fullUom;
			}
		}

		/// <summary>
		/// True only for a positive source total; also decides whether the quantity editor is
		/// shown.
		/// </summary>
		public bool HasSourceQuantity
		{
			get
			{
				return (SourceQuantity > 0);
			}
		}

		#endregion

		#region UI Control Properties
		/// <summary>
		/// EntryText is empty only when there is no name, no unit text and no amount to buy, which
		/// is treated as a new entry.
		/// </summary>
		public string PopupTitleBarText
		{
			get
			{
				if (StringUtils.IsEmpty(EntryText))
				{
					return "Add Shopping List Entry";
				}
				else
				{
					return "Edit Shopping List Entry";
				}
			}
		}

		public bool ShowQuantityEditor
		{
			get
			{
				return HasSourceQuantity;
			}
		}

		/// <summary>
		/// Shown only when the entry has a purchase UOM or remind-me ID, the fields that trigger
		/// store price loading.
		/// </summary>
		public bool ShowStorePriceEditor
		{
			get
			{
				return StringUtils.IsNotEmpty(PurchaseUomID) || StringUtils.IsNotEmpty(RemindMeID);
			}
		}

		public bool ShowOtherStorePricesEditor
		{
			get
			{
				return StringUtils.IsNotEmpty(PurchaseUomID) || StringUtils.IsNotEmpty(RemindMeID);
			}
		}
		#endregion

		#region Equals Implementation
		//intentionally not overriding equals.
		public bool Equals(ShoppingListEntry e)
		{
			// Compares field by field after a reference check; prices, completion state and the
			// source list are not compared.
			if (this == e)
			{
				return true;
			}
			if (!StringUtils.Equals(e.IngredientName, IngredientName))
			{
				return false;
			}
			if (!e.ScaleQty.Equals(ScaleQty))
			{
				return false;
			}
			if (e.ScaleUomID != ScaleUomID)
			{
				return false;
			}
			if (!StringUtils.Equals(e.ScaleUom, ScaleUom))
			{
				return false;
			}
			if (e.UomID != UomID)
			{
				return false;
			}
			if (!StringUtils.Equals(e.Uom, Uom))
			{
				return false;
			}
			// Private fields of the other instance are read directly; the quantity totals take
			// part, so two entries with the same units but different amounts differ.
			if (e._recipePurchaseUomMissing != _recipePurchaseUomMissing)
			{
				return false;
			}
			if (!e._onHandQuantity.Equals(_onHandQuantity))
			{
				return false;
			}
			if (!e._sourceQuantity.Equals(_sourceQuantity))
			{
				return false;
			}
			if (e._ingredientID != _ingredientID)
			{
				return false;
			}
			if (e._purchaseUomID != _purchaseUomID)
			{
				return false;
			}
			if (e._remindMeID != _remindMeID)
			{
				return false;
			}
			if (e._departmentID != _departmentID)
			{
				return false;
			}
			if (!StringUtils.Equals(e.DepartmentName, DepartmentName))
			{
				return false;
			}
			return true;
		}
		#endregion

		#region INotifyPropertyChanged Implementation
		/// <summary>
		/// Subscribers are excluded from serialization, so after deserialization the event starts
		/// with no listeners.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises only when someone is subscribed.
		/// </summary>
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		#region Begin/End Edit
		/// <summary>
		/// Snapshots the values CancelEdit restores, then, when the pricing editor applies, loads
		/// every store's price.
		/// </summary>
		public void BeginEdit()
		{
			OriginalNeedPurchaseQuantityRounded = NeedPurchaseQuantityRounded;
			OriginalStorePrice = StorePrice;

			if (ShowOtherStorePricesEditor)
			{
				AllStorePrices = GroceryStorePricingDAO.GetStorePrices(this);
				if (StringUtils.IsNotEmpty(Store.ID))
				{
					// Removes the current store's row, which is already shown through StorePrice;
					// the break ends the loop at once, since enumerating a collection after
					// removing from it would throw.
					foreach (StorePrice storePrice in AllStorePrices)
					{
						if (storePrice.StoreID == Store.ID)
						{
							AllStorePrices.Remove(storePrice);
							break;
						}
					}
				}
				// Adds a "Default" row carrying DefaultPrice so the default can be compared with
				// store prices.
				StorePrice defaultStorePrice = new StorePrice();
				defaultStorePrice.StoreName = "Default";
				defaultStorePrice.Price = DefaultPrice;
				AllStorePrices.Add(defaultStorePrice);
			}
		}

		/// <summary>
		/// Restores through the setters, so the saved amount to buy is turned back into an on-hand
		/// value and the store price notifications fire again.
		/// </summary>
		public void CancelEdit()
		{
			NeedPurchaseQuantityRounded = OriginalNeedPurchaseQuantityRounded;
			StorePrice = OriginalStorePrice;
		}
		#endregion

		#region Deserialize
		/// <summary>
		/// Post-deserialization function that re-wires up the events for all of the sources in the source list after deserialization.
		/// </summary>
		/// <param name="sender">Object that raised the deserialized event.</param>
		public void OnDeserialization(object sender)
		{
			SourceList.CollectionChanged += SourceList_CollectionChanged; //will not get called automatically at deser
			// The total fields are serialized with the entry, so only the handlers are reattached
			// here and the quantities are not re-added.
			foreach (ShoppingListEntrySource source in SourceList)
			{
				source.PropertyChanged += source_PropertyChanged;
			}
		}
		#endregion
	}
}
