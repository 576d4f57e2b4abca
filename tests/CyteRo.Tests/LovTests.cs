/*
 * Exercises RecipeDAO's lists of values and the folder trees built from them: categories and
 * sources as nested paths written with " > ", difficulties and ranges as ordered lists, and the
 * grouping view modes of the browser. Each test runs in its own TestDatabase; a tree or list is
 * read, changed in memory with ObservableCollection.Move or a property set, saved back through the
 * matching DAO call and read again. Deletions are checked against the recipes that held the
 * deleted value: categories and sources hand them to the parent, and a difficulty is cleared from
 * them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.common.enums;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// The lists SetupLovsPage edits and the folders RecipeBrowserPage and the home page group by.
    /// </summary>
    public class LovTests
    {
        [Fact]
        public void CategoriesNestReorderAndShowOtherLast()
        {
            using (new TestDatabase())
            {
                RecipeCategory desserts = new RecipeCategory { Text = "Desserts" };
                Assert.True(RecipeDAO.CreateCategory(desserts));
                Assert.True(RecipeDAO.CreateCategory(new RecipeCategory { Text = "Cakes", Parent = desserts }));
                Assert.True(RecipeDAO.CreateCategory(new RecipeCategory { Text = "Bread" }));

                // Read without the Other node, so the saved order holds only real categories.
                ObservableCollection<RecipeTreeComposite> tree = RecipeDAO.GetCategoryTree(false);
                // Bread moves from wherever it was read to the front; UpdateCategoryTree stores
                // the new order.
                tree.Move(tree.IndexOf(tree.Single(n => n.Text == "Bread")), 0);
                Assert.True(RecipeDAO.UpdateCategoryTree(tree));

                tree = RecipeDAO.GetCategoryTree(true);
                // Asked with true, the tree adds Other, with a null ID, after the saved
                // categories.
                Assert.Equal(new[] { "Bread", "Desserts", "Other" }, tree.Select(n => n.Text));
                Assert.Null(tree[2].ID);
                // Cakes sits under Desserts, so its full path joins both names with " > ".
                Assert.Equal("Desserts > Cakes", RecipeDAO.GetFullCategory(tree[1].Children.Single().ID));
            }
        }

        [Fact]
        public void DeletingACategoryHandsItsSubtreesRecipesToItsParent()
        {
            using (new TestDatabase())
            {
                // The one path makes three nested categories: Desserts, Cakes under it, and
                // Sponges under Cakes.
                Recipe recipe = Data.NewRecipe("Sponge", r => r.Category = "Desserts > Cakes > Sponges");
                // Desserts is the only top-level category and Cakes its only child.
                RecipeTreeComposite cakes = RecipeDAO.GetCategoryTree(false).Single().Children.Single();

                Assert.True(RecipeDAO.DeleteCategory((RecipeCategory)cakes));

                // Sponges went with Cakes, leaving only Desserts, and the recipe that was in
                // Sponges now sits in Desserts.
                Assert.Equal("Desserts", RecipeDAO.GetFullCategory(RecipeDAO.GetRecipe(recipe.ID).CategoryID));
                Assert.Equal(1, Data.Count("recipe_categories"));
            }
        }

        [Fact]
        public void SourcePathsAreReusedAndDeletingASourceHandsRecipesUp()
        {
            using (new TestDatabase())
            {
                Recipe first = Data.NewRecipe("Scones", r => r.Source = "Books > Baking");
                // The path is matched without regard to case, so the second recipe reuses the
                // first one's source rather than making a new one.
                Recipe second = Data.NewRecipe("Rolls", r => r.Source = "books > BAKING");
                Assert.Equal(first.SourceID, second.SourceID);

                RecipeTreeComposite books = RecipeDAO.GetSourceTree(true).First();
                Assert.Equal("Books > Baking", RecipeDAO.GetFullSource(books.Children.Single().ID));
                Assert.True(RecipeDAO.DeleteSource((RecipeSource)books.Children.Single()));
                // Deleting Baking moves the recipe up to its parent, Books.
                Assert.Equal(books.ID, RecipeDAO.GetRecipe(second.ID).SourceID);
            }
        }

        [Fact]
        public void DifficultiesKeepTheirOrderAndDeletingOneClearsItFromRecipes()
        {
            using (new TestDatabase())
            {
                // CreateDifficulty returns the new value, which is matched below; Hard is made by
                // the recipe's save.
                string easy = RecipeDAO.CreateDifficulty("Easy");
                Recipe recipe = Data.NewRecipe("Souffle", r => r.Difficulty = "Hard");
                ObservableCollection<SelectItem<string>> list = RecipeDAO.GetDifficulties();
                // Easy moves to index 1, after Hard, and the order is saved before the rename.
                list.Move(list.IndexOf(list.Single(d => d.Value == easy)), 1);
                Assert.True(RecipeDAO.SaveDifficultiesOrder(list));
                list[1].Label = "Simple";
                Assert.True(RecipeDAO.RenameDifficulty(list[1]));
                Assert.Equal(new[] { "Hard", "Simple" }, RecipeDAO.GetDifficulties().Select(d => d.Label));

                // Deleting the recipe's difficulty leaves the recipe with no difficulty rather
                // than removing the recipe.
                Assert.True(RecipeDAO.DeleteDifficulty(recipe.DifficultyID));
                Assert.Null(RecipeDAO.GetRecipe(recipe.ID).DifficultyID);
            }
        }

        [Fact]
        public void RangesSaveInTheirOrderAndDelete()
        {
            using (new TestDatabase())
            {
                RangeSelectItem<string> quick = new RangeSelectItem<string> { Label = "Instant", RangeLow = 0, RangeHigh = 5 };
                // quick.Value is read afterwards, so this first save is relied on to fill it in.
                Assert.True(RecipeDAO.SaveRange(RecipeViewMode.PrepTime, quick));
                ObservableCollection<SelectItem<string>> ranges = RecipeDAO.GetRangeList(RecipeViewMode.PrepTime);
                ranges.Move(ranges.IndexOf(ranges.Single(r => r.Value == quick.Value)), 0);
                Assert.True(RecipeDAO.SaveRangesOrder(RecipeViewMode.PrepTime, ranges));
                quick.RangeHigh = 9;
                // Saving again with the same Value updates that range: the first row then spans 0
                // to 9.
                Assert.True(RecipeDAO.SaveRange(RecipeViewMode.PrepTime, quick));

                RangeSelectItem<string> first = (RangeSelectItem<string>)RecipeDAO.GetRangeList(RecipeViewMode.PrepTime)[0];
                Assert.Equal(new object[] { quick.Value, 0L, 9L }, new object[] { first.Value, first.RangeLow, first.RangeHigh });
                Assert.True(RecipeDAO.DeleteRange(RecipeViewMode.PrepTime, quick.Value));
                // The list read after the move still included quick, so one fewer remains once it
                // is deleted.
                Assert.Equal(ranges.Count - 1, RecipeDAO.GetRangeList(RecipeViewMode.PrepTime).Count);
            }
        }

        [Fact]
        public void EachGroupingViewModeListsItsFoldersThenOther()
        {
            using (new TestDatabase())
            {
                Data.NewRecipe("Stew", r => { r.Category = "Mains"; r.Source = "Mum"; r.Difficulty = "Easy"; });
                // Only the view modes for which IsGrouping returns true are checked; the one Stew
                // recipe gives values in the category, source and difficulty tables.
                foreach (RecipeViewMode mode in Enum.GetValues(typeof(RecipeViewMode)).Cast<RecipeViewMode>().Where(m => m.IsGrouping()))
                {
                    ObservableCollection<RecipeTreeComposite> folders = RecipeDAO.BuildRecipeTree(mode);
                    // One folder per row of the mode's value table, plus Other; for example, one
                    // category row, Mains, gives two folders.
                    Assert.Equal(Data.Count(mode.ValueTableName()) + 1, folders.Count);
                    Assert.All(folders, f => Assert.IsType(mode.GetNodeInstance().GetType(), f));
                    Assert.Equal(new object[] { "Other", null }, new object[] { folders.Last().Text, folders.Last().ID });
                    // This overload, called with these arguments, leaves Other out, giving one
                    // folder fewer.
                    Assert.Equal(folders.Count - 1, RecipeDAO.BuildRecipeTree(mode, null, false, false).Count);
                }
            }
        }

        [Fact]
        public void DroppingARecipeOnARatingFolderRatesIt()
        {
            using (new TestDatabase())
            {
                Recipe recipe = Data.NewRecipe("Pie", r => { });
                // The rating folder whose ID is "CONV:3", which the drop below gives as the new
                // parent.
                RecipeTreeComposite threeStars = RecipeDAO.BuildRecipeTree(RecipeViewMode.Rating).Single(f => f.ID == "CONV:3");

                // As the home page's drop handler does.
                Assert.True(RecipeDAO.UpdateComponentParent(new RecipeItem("Pie") { ID = recipe.ID, Parent = threeStars }));

                Assert.Equal((short)3, RecipeDAO.GetRecipe(recipe.ID).Rating);
            }
        }
    }
}
