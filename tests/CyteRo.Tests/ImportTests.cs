/*
 * Checks recipe exchange file import. Import wraps recipe elements in a recipes root, writes them
 * to a file in the test database's folder and passes the path to RecipeFileImporter; the
 * ImportingRecipe objects it returns are then checked field by field. Scones is one complete
 * recipe element built with the Line and Rest pieces, reused with string replacements for a second
 * recipe or a changed step. Further tests cover decimal amounts under a comma culture, parsing an
 * ingredient line from free text, and matching an imported recipe against a stored one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.import;
using CyteRo.source.recipe.import.beans;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// RecipeFileImporter reads a recipe exchange file (XML, in the layout RecipeFileExporter
    /// writes), not another database file.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// The flour amount 5/2 should show as 2½, and the milk's 1.33 has an empty denominator.
        /// Elements left empty, such as source, read as null, and "&amp;gt;" decodes to the
        /// category path "Baking &gt; Bread".
        /// </summary>
        private const string Scones =
            "<recipe><name>Scones</name><yield>8</yield><yield_uom>scones</yield_uom><servings>4</servings>" +
            "<category>Baking &gt; Bread</category><source></source><source_page></source_page><author>Gran</author>" +
            "<notes></notes><photo></photo><prep_time_hrs></prep_time_hrs><prep_time_min>20</prep_time_min><difficulty>Easy</difficulty>" +
            "<ingredients>" + Line + "Flour</name><amount_numerator>5</amount_numerator><amount_denominator>2</amount_denominator><uom>cup</uom>" + Rest +
            Line + "Milk</name><amount_numerator>1.33</amount_numerator><amount_denominator></amount_denominator><uom>cup</uom>" + Rest + "</ingredients>" +
            "<instructions><instruction><text>Mix</text></instruction><instruction><text>Bake</text></instruction></instructions>" +
            "<sideDishes><sideDish><is_recipe>0</is_recipe><is_ingredient>1</is_ingredient><name>Jam</name>" +
            "<amount_numerator>1</amount_numerator><amount_denominator>1</amount_denominator><uom>tbsp</uom></sideDish></sideDishes></recipe>";
        /// <summary>
        /// Line opens an ingredient up to its name text; Rest closes it, with empty scale and
        /// preparation elements between.
        /// </summary>
        private const string Line = "<ingredient><name>";
        private const string Rest = "<scale_qty_numerator></scale_qty_numerator><scale_qty_denominator></scale_qty_denominator><scale_uom></scale_uom><preparation></preparation></ingredient>";

        private static ObservableCollection<ImportingRecipe> Import(TestDatabase db, string recipes)
        {
            string file = Path.Combine(db.Folder, "recipes.xml");
            // The recipes root lets one file carry several recipe elements.
            File.WriteAllText(file, "<recipes>" + recipes + "</recipes>");
            return RecipeFileImporter.ImportRecipes(file);
        }

        [Fact]
        public void ImportReadsEveryRecipeOfTheFileReadyToSave()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Replace is case-sensitive, so only the name changes to Rolls; the lowercase
                // yield unit "scones" stays as it is.
                ObservableCollection<ImportingRecipe> recipes = Import(db, Scones + Scones.Replace("Scones", "Rolls"));

                Assert.Equal(new[] { "Scones", "Rolls" }, recipes.Select(r => r.Name));
                // Imported recipes start out selected, ready to be saved.
                Assert.All(recipes, r => Assert.True(r.Selected));
                ImportingRecipe scones = recipes[0];
                // ImportFullSource is null for an empty source element, and a prep time of 20
                // minutes with empty hours reads as 20.0.
                Assert.Equal(new object[] { 8.0, "Baking > Bread", null, "Gran", 20.0, "Easy" },
                    new object[] { scones.Yield, scones.ImportFullCategory, scones.ImportFullSource, scones.Author, scones.PrepTimeMinutes, scones.Difficulty });
                // Order counts from 1 in file order, and the fraction 5/2 is formatted as "2½".
                Assert.Equal(new[] { "1:2½ cup Flour", "2:1.33 cup Milk" }, scones.Ingredients.Select(i => i.Order + ":" + i.Amount.FormattedValue + " " + i.Uom + " " + i.IngredientName));
                Assert.Equal(new[] { "1:Mix", "2:Bake" }, scones.Instructions.Select(i => i.Order + ":" + i.Text));
                // is_ingredient 1 with is_recipe 0 reads as IsIngredient true and IsRecipe false.
                Assert.Equal(new[] { "Jam:True:False" }, scones.SideDishes.Select(d => d.Name + ":" + d.IsIngredient + ":" + d.IsRecipe));
            }
        }

        [Fact]
        public void DecimalAmountsReadAlikeWhereTheDecimalMarkIsAComma()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal mark, so this checks that the file's "1.33" is
            // read the same under that culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (TestDatabase db = new TestDatabase())
                {
                    Assert.Equal(1.33, Import(db, Scones)[0].Ingredients[1].Amount.NumeratorOrValue);
                }
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave later tests on this
                // thread running under the German culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ABracketedSizeOfSeveralWordsKeepsItsSpaces()
        {
            RecipeIngredient ingredient = new RecipeIngredient();
            // The bracket holds a size of two words, "12 fl oz"; its unit must stay whole rather
            // than be split at the space.
            ingredient.ReadFromText("1 (12 fl oz) can evaporated milk");

            Assert.Equal(new[] { "fl oz", "can", "evaporated milk" }, new[] { ingredient.ScaleUom, ingredient.Uom, ingredient.IngredientName });
        }

        [Fact]
        public void AnImportedRecipeAlreadyStoredIsRecognised()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Saved through the importer's branch of SaveRecipe: its category path and side dish
                // are looked up or made. (The window's save inserts a new row, whose photo encoding
                // cannot run under Mono; the row here is started as the home page starts one.)
                ImportingRecipe stored = Import(db, Scones)[0];
                // CreateRecipe gives the row its ID; copying that ID onto the imported recipe
                // makes SaveRecipe write the imported fields into that row.
                RecipeItem item = new RecipeItem(stored.Name);
                Assert.True(RecipeDAO.CreateRecipe(item));
                stored.ID = item.ID;
                Assert.True(RecipeDAO.SaveRecipe(stored));
                Assert.Equal("Baking > Bread", RecipeDAO.GetFullCategory(RecipeDAO.GetRecipe(item.ID).CategoryID));

                // The same file read again matches the stored recipe. Changing only the text of
                // one instruction makes it no longer match, so instructions take part in the
                // comparison.
                Assert.True(RecipeDAO.ImportingRecipeAlreadyExists(Import(db, Scones)[0]));
                Assert.False(RecipeDAO.ImportingRecipeAlreadyExists(Import(db, Scones.Replace("<text>Bake", "<text>Grill"))[0]));
            }
        }
    }
}
