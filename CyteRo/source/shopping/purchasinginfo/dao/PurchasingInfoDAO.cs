/*
 * Reads and writes the SQLite rows that tie an ingredient to the units it is bought in and to how
 * many recipe units each holds. Saving runs as one transaction: unit names are resolved to uom
 * IDs, a matching purchasing_uoms row is found or inserted, its ID is copied onto the conversion,
 * and the conversion is inserted or updated. Any step returning false rolls the whole save back.
 * The insert and update helpers catch exceptions, log them and return false instead of throwing.
 * Quick links and catalog lines are built here as observable collections for the screens that list
 * and pick purchase units.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Data.SQLite;

using CyteRo.source.common.utility;
using CyteRo.source.common.beans;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.purchasinginfo.beans;
using CyteRo.source.common.dao;
using CyteRo.source.recipe.ingredients.dao;


namespace CyteRo.source.shopping.purchasinginfo.dao
{
    class PurchasingInfoDAO
    {
        /// <summary>
        /// Private, so the class is used only through its static methods.
        /// </summary>
        private PurchasingInfoDAO()
        {
            //don't let anyone new this up
        }

        public static void FillInPurchasingUom(ShoppingListIngredient ingredient)
        {
        }

        /// <summary>
        /// Fills in the scale uom and uom ids of the purchaing uom when the
        /// associated names are entered, simplifying the saving process down the road
        /// </summary>
        private static bool AutoCreatePurchaseUomDependencies(SQLiteTransaction trans, PurchasingUom purchasingUom)
        {
            //assume uoms have been created to begin with, otherwise they sure will be by the end

            if (StringUtils.IsNotEmpty(purchasingUom.Uom))
            {
                // The unit name is resolved with the save's transaction; an empty ID back from the
                // lookup counts as failure and makes SavePurchasingInfo roll back.
                purchasingUom.UomID = CommonDAO.LookupOrCreateUom(trans, purchasingUom.Uom);
                if (StringUtils.IsEmpty(purchasingUom.UomID))
                {
                    return false;
                }
            }
            else 
            {
                // With no name the ID is cleared, so a stale ID left on the object is neither
                // matched nor saved, and the lookup then tests uom_id is null.
                purchasingUom.UomID = null;
            }

            if (StringUtils.IsNotEmpty(purchasingUom.ScaleUom))
            {
                purchasingUom.ScaleUomID = CommonDAO.LookupOrCreateUom(trans, purchasingUom.ScaleUom);
                if (StringUtils.IsEmpty(purchasingUom.ScaleUomID))
                {
                    return false ;
                }
            }
            else
            {
                // Same rule for the scale unit: no name means scale_uom_id is matched and stored
                // as null.
                purchasingUom.ScaleUomID = null;
            }

            return true;
        }

        /// <summary>
        /// Saves a purchase unit and its conversion together and returns true only if every step
        /// succeeded and the transaction was committed. The steps must run in this order because
        /// each one needs an ID produced by the one before.
        /// </summary>
        public static bool SavePurchasingInfo(PurchasingUom purchasingUom, PurchasingConversion conversion)
        {
            bool allOk = false;

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // Must run first: the purchasing unit lookup below matches on UomID and
                    // ScaleUomID, which this fills in from the unit names.
                    allOk = AutoCreatePurchaseUomDependencies(trans, purchasingUom);

                    if (allOk)
                    {
                        // Sets purchasingUom.ID, either to an existing matching row or to a newly
                        // inserted one, so equal units are shared instead of duplicated.
                        allOk = LookupOrCreatePurchasingUom(trans, purchasingUom);
                    }
                    
                    if (allOk)
                    {
                        // The conversion points at the purchase unit through this ID, so it can
                        // only be set after the lookup or insert above has produced it.
                        conversion.PurchasingUomID = purchasingUom.ID;
                        allOk = SavePurchasingConversion(trans, conversion);
                    }

                    if (allOk)
                    {
                        // Commit happens only when all three steps returned true.
                        trans.Commit();
                    }
                    else
                    {
                        // Any false result undoes every write made on this transaction, including
                        // a purchase unit inserted earlier in the same save.
                        trans.Rollback();
                    }
                    
                }
            }

            return allOk;
        }

        /// <summary>
        /// Attempts to look up the purchasing UoM unique set. If it doesn't find it, it inserts it.
        /// </summary>
        private static bool LookupOrCreatePurchasingUom(SQLiteTransaction trans, PurchasingUom purchasingUom)
        {
            // The lookup uses positional ? parameters, so values must be added to args in exactly
            // the order their clauses are appended.
            List<object> args = new List<object>();

            StringBuilder sql = new StringBuilder();
            sql.Append("select purchasing_uom_id ");
            sql.Append("from purchasing_uoms ");
            sql.Append("where ingredient_id = ? ");
            args.Add(purchasingUom.IngredientID);

            // SQL equality never matches null, so each absent part is tested with "is null"
            // instead of a bound parameter, and a decimal scale (no denominator) with "is";
            // otherwise such a unit would never be found and would be inserted again on every save.
            if (purchasingUom.ScaleQty.HasValue)
            {
                // A scale quantity adds two clauses and two args, the denominator compared with
                // "is" so a missing one still matches.
                sql.Append("  and scale_qty_numerator = ? ");
                sql.Append("  and scale_qty_denominator is ? ");
                args.Add(purchasingUom.ScaleQty.NumeratorOrValue);
                args.Add(purchasingUom.ScaleQty.Denominator);
            }
            else
            {
                sql.Append("  and scale_qty_numerator is null ");
            }

            if (StringUtils.IsNotEmpty(purchasingUom.ScaleUomID))
            {
                sql.Append("  and scale_uom_id = ? ");
                args.Add(purchasingUom.ScaleUomID);
            }
            else
            {
                sql.Append("  and scale_uom_id is null ");
            }

            if (StringUtils.IsNotEmpty(purchasingUom.UomID))
            {
                sql.Append("  and uom_id = ? ");
                args.Add(purchasingUom.UomID);
            }
            else
            {
                sql.Append("  and uom_id is null ");
            }

            // For an ingredient with a unit but no scale the query reads where ingredient_id = ?
            // and scale_qty_numerator is null and scale_uom_id is null and uom_id = ?, with two
            // args. A null or empty result means no row matched.
            purchasingUom.ID = (string)CommonDAO.LookupSingleValue(trans, sql.ToString(), args.ToArray());

            if (StringUtils.IsEmpty(purchasingUom.ID))
            {
                //didn't find it, insert it
                try
                {
                    sql = new StringBuilder();
                    sql.Append("insert into purchasing_uoms ( ");
                    sql.Append("     purchasing_uom_id, ingredient_id, scale_qty_numerator, ");
                    sql.Append("     scale_qty_denominator, scale_uom_id, uom_id, type) ");
                    sql.Append("values (");
                    sql.Append("     @purchasing_uom_id, @ingredient_id, @scale_qty_numerator, ");
                    sql.Append("     @scale_qty_denominator, @scale_uom_id, @uom_id, @type) ");

                    // The new key is taken from GetNewID inside the same transaction, before the
                    // insert runs.
                    String purchasingUomId = CommonDAO.GetNewID(trans, "purchasing_uoms", "purchasing_uom_id");
                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", purchasingUomId));
                        cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", purchasingUom.IngredientID));
                        cmd.Parameters.Add(new SQLiteParameter("@scale_qty_numerator", purchasingUom.ScaleQty.NumeratorOrValue));
                        cmd.Parameters.Add(new SQLiteParameter("@scale_qty_denominator", purchasingUom.ScaleQty.Denominator));
                        cmd.Parameters.Add(new SQLiteParameter("@scale_uom_id", purchasingUom.ScaleUomID));
                        cmd.Parameters.Add(new SQLiteParameter("@uom_id", purchasingUom.UomID));
                        // Every row created here is marked PACKAGED.
                        cmd.Parameters.Add(new SQLiteParameter("@type", "PACKAGED"));

                        cmd.ExecuteNonQuery();
                        // The ID is copied to the object only after the insert succeeds; on an
                        // exception it stays as the failed lookup left it.
                        purchasingUom.ID = purchasingUomId;
                    }
                }
                catch (Exception e)
                {
                    // Reported as false, which makes SavePurchasingInfo roll back the whole save.
                    LogUtility.ProcessError(e);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes only default_price, on its own connection and outside any transaction. An ID that
        /// matches no row changes nothing and still returns true.
        /// </summary>
        public static bool UpdateDefaultPrice(PurchasingUom purchasingUom)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("update purchasing_uoms set ");
                    sql.Append("       default_price = @default_price ");
                    sql.Append("where purchasing_uom_id = @purchasing_uom_id");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@default_price", purchasingUom.DefaultPrice));
                        cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", purchasingUom.ID));

                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }

            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Same update, but run on the caller's transaction, so nothing is committed here and the
        /// caller decides whether it sticks. The row is chosen by the entry's PurchaseUomID.
        /// </summary>
        public static bool UpdateDefaultPrice(SQLiteTransaction trans, ShoppingListEntry entry)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("update purchasing_uoms set ");
                sql.Append("       default_price = @default_price ");
                sql.Append("where purchasing_uom_id = @purchasing_uom_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@default_price", entry.DefaultPrice));
                    cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", entry.PurchaseUomID));

                    cmd.ExecuteNonQuery();
                }
                return true;
            }

            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// A non-empty ID means the row already exists. InsertPurchasingConversion stores the new
        /// ID on the object, so saving the same object again takes the update path.
        /// </summary>
        private static bool SavePurchasingConversion(SQLiteTransaction trans, PurchasingConversion purchasingConversion)
        {
            if (StringUtils.IsNotEmpty(purchasingConversion.ID))
            {
                //conversion already exists, update it
                return UpdatePurchasingConversion(trans, purchasingConversion);
            }
            else
            {
                //conversion doesn't exist, insert it
                return InsertPurchasingConversion(trans, purchasingConversion);
            }
        }

        /// <summary>
        /// Rewrites every column of the row with this ID, including its link to the purchase unit.
        /// An ID that matches no row updates nothing and still returns true.
        /// </summary>
        private static bool UpdatePurchasingConversion(SQLiteTransaction trans, PurchasingConversion purchasingConversion)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                
                sql.Append("update purchasing_conversions set ");
                sql.Append("     ingredient_id = @ingredient_id, ");
                sql.Append("     scale_qty_numerator = @scale_qty_numerator, ");
                sql.Append("     scale_qty_denominator = @scale_qty_denominator, ");
                sql.Append("     scale_uom_id = @scale_uom_id, ");
                sql.Append("     uom_id = @uom_id, ");
                sql.Append("     purchasing_uom_id = @purchasing_uom_id, ");
                sql.Append("     qty_in_purchase = @qty_in_purchase, ");
                sql.Append("     bottomless = @bottomless ");

                sql.Append("where purchasing_conversion_id = @purchasing_conversion_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", purchasingConversion.IngredientID));
                    // In purchasing_conversions the scale and uom columns hold the recipe-side
                    // unit; the purchase side is reached only through purchasing_uom_id.
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_numerator", purchasingConversion.RecipeScaleQty.NumeratorOrValue));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_denominator", purchasingConversion.RecipeScaleQty.Denominator));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_uom_id", purchasingConversion.RecipeScaleUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@uom_id", purchasingConversion.RecipeUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", purchasingConversion.PurchasingUomID));
                    // qty_in_purchase is how many recipe units one purchase unit holds; for
                    // bottomless rows the catalog shows Lots instead of this number.
                    cmd.Parameters.Add(new SQLiteParameter("@qty_in_purchase", purchasingConversion.QtyOfRecipeUomInPurchaseUom));
                    cmd.Parameters.Add(new SQLiteParameter("@bottomless", purchasingConversion.IsBottomless));
                    cmd.Parameters.Add(new SQLiteParameter("@purchasing_conversion_id", purchasingConversion.ID));

                    cmd.ExecuteNonQuery();
                }
                return true;

            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts a new conversion under a freshly generated key and, on success, writes that key
        /// back to the object.
        /// </summary>
        private static bool InsertPurchasingConversion(SQLiteTransaction trans, PurchasingConversion purchasingConversion)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("insert into purchasing_conversions ( ");
                sql.Append("     purchasing_conversion_id, ingredient_id, scale_qty_numerator, ");
                sql.Append("     scale_qty_denominator, scale_uom_id, ");
                sql.Append("     uom_id, purchasing_uom_id, qty_in_purchase, ");
                sql.Append("     bottomless) ");
                sql.Append("values (");
                sql.Append("     @purchasing_conversion_id, @ingredient_id, @scale_qty_numerator, ");
                sql.Append("     @scale_qty_denominator, @scale_uom_id, ");
                sql.Append("     @uom_id, @purchasing_uom_id, @qty_in_purchase, ");
                sql.Append("     @bottomless) ");

                // The key comes from GetNewID on the same transaction, so it is rolled back with
                // the rest of the save if a later step fails.
                String newPurchasingConversionID = CommonDAO.GetNewID(trans, "purchasing_conversions", "purchasing_conversion_id");
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@purchasing_conversion_id", newPurchasingConversionID));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", purchasingConversion.IngredientID));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_numerator", purchasingConversion.RecipeScaleQty.NumeratorOrValue));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_denominator", purchasingConversion.RecipeScaleQty.Denominator));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_uom_id", purchasingConversion.RecipeScaleUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@uom_id", purchasingConversion.RecipeUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", purchasingConversion.PurchasingUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@qty_in_purchase", purchasingConversion.QtyOfRecipeUomInPurchaseUom));
                    cmd.Parameters.Add(new SQLiteParameter("@bottomless", purchasingConversion.IsBottomless));

                    cmd.ExecuteNonQuery();
                    // Set only after the insert ran without throwing, so a failed insert leaves
                    // the object's ID empty.
                    purchasingConversion.ID = newPurchasingConversionID;
                }

                return true;
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Supplies a list of quick links for each purchase uom that should always be included in the combo box
        /// </summary>
        public static ObservableCollection<QuickLink> GetPurchaseInfoQuickLinks(ShoppingListEntry entry)
        {
            // The two fixed links always come first, in this order, followed by the ingredient's
            // stored purchase units.
            ObservableCollection<QuickLink> quickLinks = new ObservableCollection<QuickLink>();
            
            QuickLink quickLink = null;

            //one conversion from recipe uom to purchase uom
            quickLink = new QuickLink();
            // First link: buying in the recipe unit itself, so one recipe unit per purchase unit.
            quickLink.Name = "recipe uom";
            quickLink.FullUomHandleEaches = entry.FullUomHandleEaches;
            quickLink.PurchaseUom = entry.Uom;
            quickLink.PurchaseScaleQty = entry.ScaleQty;
            quickLink.PurchaseScaleUom = entry.ScaleUom;
            quickLink.QtyOfRecipeUomInPurchaseUom = 1;
            quickLinks.Add(quickLink);

            //standard packaged
            quickLink = new QuickLink();
            // Second link: a generic pkg with an empty scale and no scale unit, leaving
            // QtyOfRecipeUomInPurchaseUom null.
            quickLink.Name = "standard packaged ingredient uom";
            quickLink.PurchaseUom = "pkg";
            quickLink.FullUomHandleEaches = "pkg";
            quickLink.PurchaseScaleQty = new Quantity();
            quickLinks.Add(quickLink);

            // Without an ingredient ID only the two fixed links are returned.
            if (StringUtils.IsNotEmpty(entry.IngredientID))
            {
                foreach (PurchasingUom uom in IngredientDAO.GetPurchaseUomsForIngredient(entry.IngredientID))
                {
                    // Stored purchase units carry no recipe quantity here;
                    // QtyOfRecipeUomInPurchaseUom stays null.
                    quickLink = new QuickLink();
                    quickLink.Name = "existing purchase uom";
                    quickLink.FullUomHandleEaches = uom.FullUomHandleEaches;
                    quickLink.PurchaseUom = uom.Uom;
                    quickLink.PurchaseScaleQty = uom.ScaleQty;
                    quickLink.PurchaseScaleUom = uom.ScaleUom;
                    quickLinks.Add(quickLink);
                }
            }

            return quickLinks;
        }

        public static ObservableCollection<PurchasingInfoCatalogLine> GetPurchasingConversions()
        {
            // Builds one catalog line per purchase unit and conversion pair, sorted by ingredient
            // name.
            ObservableCollection<PurchasingInfoCatalogLine> purchasingInfoCatalogLines = new ObservableCollection<PurchasingInfoCatalogLine>();
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    // The inner joins drop purchase units that have no conversion and units whose
                    // ingredient_id matches no ingredient. A unit with two conversions yields two
                    // lines. The left joins to uoms leave a unit name null when its ID is missing
                    // or unmatched.
                    sql.Append(@"select pu.purchasing_uom_id purchasing_uom_id,
                                       pu.ingredient_id ingredient_id,
                                       i.ingredient_name ingredient_name,
                                       pu.scale_qty_numerator purchase_scale_qty_numerator,
                                       pu.scale_qty_denominator purchase_scale_qty_denominator,
                                       pu.scale_uom_id purchase_scale_uom_id,
                                       pusu.uom purchase_scale_uom,
                                       pu.uom_id purchase_uom_id,
                                       puu.uom purchase_uom,       
                                       pc.bottomless bottomless,       
                                       pc.purchasing_conversion_id purchasing_conversion_id,
                                       pc.qty_in_purchase qty_in_purchase,
                                       pc.scale_qty_numerator recipe_scale_qty_numerator,
                                       pc.scale_qty_denominator recipe_scale_qty_denominator,
                                       pc.scale_uom_id recipe_scale_uom_id,
                                       pcsu.uom recipe_scale_uom,
                                       pc.uom_id recipe_uom_id,
                                       pcu.uom recipe_uom
                                from purchasing_uoms pu
                                inner join ingredients i on pu.ingredient_id = i.ingredient_id
                                left outer join uoms pusu on pu.scale_uom_id = pusu.uom_id
                                left outer join uoms puu on pu.uom_id = puu.uom_id
                                inner join purchasing_conversions pc on pu.purchasing_uom_id = pc.purchasing_uom_id
                                left outer join uoms pcsu on pc.scale_uom_id = pcsu.uom_id
                                left outer join uoms pcu on pc.uom_id = pcu.uom_id ");
                    // Sorting on lower() makes the order ignore case.
                    sql.Append("ORDER BY lower(ingredient_name)");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        using (SQLiteCustomDataReader sdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (sdr.Read())
                            {
                                PurchasingInfoCatalogLine purchasingInfoCatalogLine = new PurchasingInfoCatalogLine();
                                purchasingInfoCatalogLine.PurchasingUomID = sdr.GetString("purchasing_uom_id");
                                purchasingInfoCatalogLine.IngredientID = sdr.GetString("ingredient_id");
                                purchasingInfoCatalogLine.IngredientName = sdr.GetString("ingredient_name");
                                // Numerator and denominator are read as nullable, so a unit
                                // without a scale still gets a Quantity object.
                                purchasingInfoCatalogLine.PurchaseScaleQty = new Quantity(sdr.GetNullableDouble("purchase_scale_qty_numerator"), sdr.GetNullableDouble("purchase_scale_qty_denominator"));
                                purchasingInfoCatalogLine.PurchaseScaleUomID = sdr.GetString("purchase_scale_uom_id");
                                purchasingInfoCatalogLine.PurchaseScaleUom = sdr.GetString("purchase_scale_uom");
                                purchasingInfoCatalogLine.PurchaseUomID = sdr.GetString("purchase_uom_id");
                                purchasingInfoCatalogLine.PurchaseUom = sdr.GetString("purchase_uom");
                                // Carried through so the catalog line can show Lots instead of a
                                // quantity.
                                purchasingInfoCatalogLine.ConversionBottomless = sdr.GetBoolean("bottomless");
                                purchasingInfoCatalogLine.PurchasingConversionID = sdr.GetString("purchasing_conversion_id");
                                purchasingInfoCatalogLine.RecipeQuantityInPurchase = sdr.GetNullableDouble("qty_in_purchase");
                                // The recipe-side scale is built the same way from the
                                // conversion's own columns.
                                purchasingInfoCatalogLine.RecipeScaleQty = new Quantity(sdr.GetNullableDouble("recipe_scale_qty_numerator"), sdr.GetNullableDouble("recipe_scale_qty_denominator"));
                                purchasingInfoCatalogLine.RecipeScaleUomID = sdr.GetString("recipe_scale_uom_id");
                                purchasingInfoCatalogLine.RecipeScaleUom = sdr.GetString("recipe_scale_uom");
                                purchasingInfoCatalogLine.RecipeUomID = sdr.GetString("recipe_uom_id");
                                purchasingInfoCatalogLine.RecipeUom = sdr.GetString("recipe_uom");

                                purchasingInfoCatalogLines.Add(purchasingInfoCatalogLine);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and the lines read so far are returned, so a failure gives a
                // partial or empty list instead of an exception.
                LogUtility.ProcessError(e);
            }
            return purchasingInfoCatalogLines;
        }

        /// <summary>
        /// Runs on its own connection outside any transaction and returns false only when an
        /// exception was logged.
        /// </summary>
        public static bool DeletePurchasingConversion(String purchasingConversionID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    // Deletes from purchasing_conversions only; no delete is issued against
                    // purchasing_uoms. A purchase unit left with no conversion then drops out of
                    // GetPurchasingConversions because of its inner join.
                    sql.Append("delete from purchasing_conversions where purchasing_conversion_id = @purchasing_conversion_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@purchasing_conversion_id", purchasingConversionID));
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }

            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }
    }
}
