/*
 * Checks purchasing info: the unit an ingredient is bought in, such as a 14½ oz can, and how much
 * recipe amount one such unit holds. Save mirrors the purchasing info page's save and asserts that
 * it succeeds. The tests check that saving the same unit again returns the existing one, that
 * quick links offer saved and packaged units, and that conversions are listed and deleted through
 * the catalog.
 */
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.purchasinginfo.beans;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using Xunit;

namespace CyteRo.Tests
{
    public class PurchasingTests
    {
        /// <summary>
        /// As the purchasing info page saves: the unit it is bought in, and how much recipe amount it holds.
        /// </summary>
        private static PurchasingUom Save(string ingredientID, string scaleQty, string scaleUom, string uom, PurchasingConversion conversion)
        {
            // ScaleQty parses text such as "14 1/2"; a null size with a null ScaleUom gives a unit
            // without a size.
            PurchasingUom unit = new PurchasingUom { IngredientID = ingredientID, ScaleQty = new Quantity(scaleQty), ScaleUom = scaleUom, Uom = uom };
            // The conversion is tied to the ingredient here, so callers may pass one that lacks
            // it.
            conversion.IngredientID = ingredientID;
            Assert.True(PurchasingInfoDAO.SavePurchasingInfo(unit, conversion));
            return unit;
        }

        [Fact]
        public void PurchasingInfoIsSavedOnceListedAndDeleted()
        {
            using (new TestDatabase())
            {
                string tomatoes = Data.Saved(new Ingredient { Name = "Tomatoes" }).ID;
                // At first one can holds 1.75 of the recipe unit.
                PurchasingConversion conversion = new PurchasingConversion { RecipeScaleQty = new Quantity(), QtyOfRecipeUomInPurchaseUom = 1.75 };
                PurchasingUom can = Save(tomatoes, "14 1/2", "oz", "can", conversion);
                // The same conversion object is saved again with a ratio of 2; the unit differs
                // only in case ("OZ", "Can") and still gets the first unit's ID.
                conversion.QtyOfRecipeUomInPurchaseUom = 2;
                Assert.Equal(can.ID, Save(tomatoes, "14 1/2", "OZ", "Can", conversion).ID);

                // Single also shows the resave left one conversion, which carries the second
                // save's ratio of 2.
                PurchasingInfoCatalogLine line = PurchasingInfoDAO.GetPurchasingConversions().Single();
                // 14 1/2 is shown as 14½; the formatted unit is trimmed before comparing.
                Assert.Equal(new object[] { "Tomatoes", "14½ oz can", 2.0 }, new object[] { line.IngredientName, line.PurchaseFullUom.Trim(), line.RecipeQuantityInPurchase });
                // An entry measured in cups still gets the saved can among its quick links.
                ShoppingListEntry entry = new ShoppingListEntry(new ShoppingListStore()) { IngredientID = tomatoes, Uom = "cup" };
                Assert.Contains("14½ oz can", PurchasingInfoDAO.GetPurchaseInfoQuickLinks(entry).Select(q => q.FullUomHandleEaches.Trim()));

                Assert.True(PurchasingInfoDAO.DeletePurchasingConversion(line.PurchasingConversionID));
                Assert.Empty(PurchasingInfoDAO.GetPurchasingConversions());
            }
        }

        [Fact]
        public void ThePackagedQuickLinkSavesItsUnit()
        {
            using (new TestDatabase())
            {
                // Two cups of broth in one recipe compile to a single shopping list entry.
                Recipe soup = Data.NewRecipe("Soup", r => r.Ingredients.Add(Data.Line("2", "cup", "Broth")));
                ShoppingListEntry entry = new ShoppingListEntry(new ShoppingListStore(), ShoppingListDAO.CompileShoppingListEntriesFromRecipe(new ShoppingListRecipe { RecipeID = soup.ID }).Single());
                // As the purchasing info page opens for the entry, takes the "pkg" link and saves.
                PurchasingUom unit = new PurchasingUom { IngredientID = entry.IngredientID, IngredientName = entry.IngredientName };
                // The conversion takes the entry's recipe scale and unit, with 4 recipe units in
                // each package.
                PurchasingConversion conversion = new PurchasingConversion { IngredientID = entry.IngredientID, RecipeScaleQty = entry.ScaleQty, RecipeScaleUomID = entry.ScaleUomID, RecipeUomID = entry.UomID, QtyOfRecipeUomInPurchaseUom = 4 };
                // Single fails unless exactly one quick link has the purchase unit "pkg".
                QuickLink pkg = PurchasingInfoDAO.GetPurchaseInfoQuickLinks(entry).Single(q => q.PurchaseUom == "pkg");
                unit.Uom = pkg.PurchaseUom;
                unit.ScaleQty = pkg.PurchaseScaleQty;
                unit.ScaleUom = pkg.PurchaseScaleUom;
                Assert.True(PurchasingInfoDAO.SavePurchasingInfo(unit, conversion));

                // The ingredient then has one purchase unit, the package.
                Assert.Equal("pkg", IngredientDAO.GetPurchaseUomsForIngredient(entry.IngredientID).Single().Uom);
            }
        }

        [Fact]
        public void AUnitWithADecimalOrNoSizeIsFoundAgain()
        {
            using (new TestDatabase())
            {
                string tomatoes = Data.Saved(new Ingredient { Name = "Tomatoes" }).ID;
                // A decimal size and no size at all: saving either twice must return the same ID.
                foreach (string size in new[] { "14.1", null })
                {
                    string first = Save(tomatoes, size, size == null ? null : "oz", "can", new PurchasingConversion { RecipeScaleQty = new Quantity() }).ID;
                    Assert.Equal(first, Save(tomatoes, size, size == null ? null : "oz", "can", new PurchasingConversion { RecipeScaleQty = new Quantity() }).ID);
                }
                // Two units in all, one per size, with no duplicates.
                Assert.Equal(2, IngredientDAO.GetPurchaseUomsForIngredient(tomatoes).Count);
            }
        }
    }
}
