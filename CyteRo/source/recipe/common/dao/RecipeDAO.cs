/*
 * Reads and writes recipes and the lookup tables that classify them in SQLite. Categories and
 * sources are trees linked by parent IDs; authors, difficulties and yield units are flat lists;
 * ratings and range tables are picked by a RecipeViewMode. Most methods open their own connection,
 * build SQL with a StringBuilder and map rows through SQLiteCustomDataReader. When they fail, most
 * log through LogUtility.ProcessError and return an empty collection, null or false instead of
 * throwing. Many writes come in pairs: an overload that takes a transaction does the work, and a
 * public wrapper opens the transaction and commits or rolls back on its result. SaveRecipe first
 * resolves or creates the author, difficulty, yield unit, category and source rows, then writes
 * the recipe and its ingredients, instructions and side dishes as one unit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;
using System.Windows.Media.Imaging;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.recipe.import.beans;

namespace CyteRo.source.recipe.common.dao
{
    /// <summary>
    /// Has no fields, so every call reads or writes the database afresh; callers reach it only
    /// through its static methods.
    /// </summary>
    class RecipeDAO
    {
        /// <summary>
        /// The private constructor prevents instances, so the class is used only as a set of static
        /// helpers.
        /// </summary>
        private RecipeDAO() { }

        #region lookups

        /// <summary>
        /// This method returns all yield UOMs as a list of select
        /// items for populating a list of values.
        /// </summary>
        /// <returns>The list of yield UOMs</returns>
        public static ObservableCollection<SelectItem<string>> GetYieldUoms()
        {
            // Each appended fragment ends in a space so the joined query stays valid SQL. The ID
            // column comes first and the display text second, the same shape the other
            // list-of-values queries pass to CommonDAO.BuildLOV.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT yield_uom_id, yield_uom ");
            sb.Append("FROM yield_uoms ");
            // lower() makes the sort ignore letter case, so "cup" and "Cup" sort together.
            sb.Append("ORDER BY lower(yield_uom)");

            return CommonDAO.BuildLOV<string>(sb.ToString());
        }

        /// <summary>
        /// This method returns all difficulties as a list of select
        /// items for populating a list of values.
        /// </summary>
        /// <returns>The list of difficuties</returns>
        public static ObservableCollection<SelectItem<string>> GetDifficulties()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT difficulty_id, difficulty_name ");
            sb.Append("FROM recipe_difficulties ");
            // Sorting by difficulty_order shows the order the user chose; SaveDifficultiesOrder
            // writes that column as 1, 2, 3 and so on in list order.
            sb.Append("ORDER BY difficulty_order ");

            return CommonDAO.BuildLOV<string>(sb.ToString());
        }

        /// <summary>
        /// This method returns all ratings as a list of select
        /// items for populating a list of values.
        /// </summary>
        /// <returns>The list of ratings</returns>
        public static ObservableCollection<SelectItem<string>> GetRatings()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT rating_id, rating_name ");
            sb.Append("FROM recipe_ratings ");
            // Ratings sort by their stored rating_order column; no method in this class writes
            // that column.
            sb.Append("ORDER BY rating_order ");

            return CommonDAO.BuildLOV<string>(sb.ToString());
        }

        /// <summary>
        /// This method returns all authors as a list of select
        /// items for populating a list of values.
        /// </summary>
        /// <returns>The list of authors</returns>
        public static ObservableCollection<SelectItem<string>> GetAuthors()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT author_id, author_name ");
            sb.Append("FROM recipe_authors ");
            // Authors sort by lowercased name, the same case-insensitive rule LookupOrCreateAuthor
            // uses when matching an author by name.
            sb.Append("ORDER BY lower(author_name) ");

            return CommonDAO.BuildLOV<string>(sb.ToString());
        }
        
        /// <summary>
        /// This method returns all from a range lookup table of select
        /// items for populating a list of values.
        /// </summary>
        /// <param name="recipeViewMode">The flexible lookup table</param>
        /// <returns>The list of flexible options</returns>
        public static ObservableCollection<SelectItem<string>> GetRangeList(RecipeViewMode recipeViewMode)
        {
            // Created before the try so a failed query still returns a usable collection, either
            // empty or holding the rows read before the error.
            ObservableCollection<SelectItem<string>> rangeSelectItems = new ObservableCollection<SelectItem<string>>();

            try
            {
                // Every range table shares one column prefix. For a base name b, the query reads
                // b_id, b_name, b_low and b_high from the mode's value table and sorts by b_order.
                string column = recipeViewMode.BaseColumnName();

                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT ");
                sb.Append(column);
                // Aliasing each column to id, name, low and high lets the read loop below use
                // fixed names whatever the table's prefix is.
                sb.Append("_id id, ");
                sb.Append(column);
                sb.Append("_name name, ");
                sb.Append(column);
                sb.Append("_low low, ");
                sb.Append(column);
                sb.Append("_high high ");
                sb.Append("from ");
                sb.Append(recipeViewMode.ValueTableName());
                sb.Append(" order by ");
                sb.Append(column);
                sb.Append("_order ");

                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                RangeSelectItem<string> selectItem = new RangeSelectItem<string>();
                                selectItem.Value = cdr.GetString("id");
                                selectItem.Label = cdr.GetString("name");
                                // The bounds are read as nullable longs, so a missing bound stays
                                // null instead of turning into zero.
                                selectItem.RangeLow = cdr.GetNullableLong("low");
                                selectItem.RangeHigh = cdr.GetNullableLong("high");
                                rangeSelectItems.Add(selectItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; the caller gets the items collected so far
                // and sees no exception.
                LogUtility.ProcessError(ex);
            }

            return rangeSelectItems;
        }

        /// <summary>
        /// This method returns a given recipe source.
        /// </summary>
        /// <param name="sourceID">The source ID</param>
        /// <returns>The source</returns>
        public static RecipeSource GetSource(string sourceID)
        {
            // Stays null when no row matches the ID or the query fails, so callers must check for
            // null.
            RecipeSource source = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select source_id, source_name ");
                    sb.Append("from recipe_sources ");
                    sb.Append("where source_id = @source_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@source_id", sourceID));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            // Only the first row is read; source_id is used as a key here, so at
                            // most one row is expected.
                            if (cdr.Read())
                            {
                                source = new RecipeSource();
                                source.ID = cdr.GetString("source_id");
                                source.Text = cdr.GetString("source_name");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return source;
        }

        /// <summary>
        /// Builds the display path of a source by walking parent links from the given source up to
        /// the root and prepending each name with " &gt; ". Example: Pasta, whose parent is
        /// Italian, whose parent is the root Cookbooks, gives "Cookbooks &gt; Italian &gt; Pasta".
        /// LookupOrCreateSourceTree splits on the same separator, so the two round-trip. Returns
        /// null if the ID is empty, unknown or the query fails.
        /// </summary>
        public static string GetFullSource(string sourceID)
        {
            string fullSource = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select source_name, parent_source_id ");
                    sb.Append("from recipe_sources ");
                    sb.Append("where source_id = @source_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        // The parameter is added once without a value and given a new value on
                        // each pass, so one command serves every level of the walk.
                        cmd.Parameters.Add(new SQLiteParameter("@source_id"));

                        string nextParent = sourceID;
                        // Stops when a row has an empty parent_source_id, which marks the root.
                        while (StringUtils.IsNotEmpty(nextParent))
                        {
                            cmd.Parameters["@source_id"].Value = nextParent;

                            // A fresh reader is opened on each pass and disposed before the
                            // command runs again, because the parameter changes between passes.
                            using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                            {
                                if (cdr.Read())
                                {
                                    // The separator is prepended only when a deeper name is
                                    // already present. After reading Pasta and then Italian, the
                                    // path goes from "Pasta" to " > Pasta" to "Italian > Pasta",
                                    // with no stray separator at either end.
                                    if (StringUtils.IsNotEmpty(fullSource)) fullSource = " > " + fullSource;
                                    fullSource = cdr.GetString("source_name") + fullSource;
                                    nextParent = cdr.GetString("parent_source_id");
                                }
                                else
                                {
                                    // A parent ID with no matching row ends the walk, leaving the
                                    // partial path built so far.
                                    nextParent = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return fullSource;
        }

        /// <summary>
        /// This method returns a given recipe category.
        /// </summary>
        /// <param name="categoryID">The category ID</param>
        /// <returns>The category</returns>
        public static RecipeCategory GetCategory(string categoryID)
        {
            // Null when the category is not found or the query fails, the same contract as
            // GetSource.
            RecipeCategory category = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select category_id, category_name ");
                    sb.Append("from recipe_categories ");
                    sb.Append("where category_id = @category_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@category_id", categoryID));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            // Reads only the first row for the given category_id.
                            if (cdr.Read())
                            {
                                category = new RecipeCategory();
                                category.ID = cdr.GetString("category_id");
                                category.Text = cdr.GetString("category_name");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return category;
        }

        /// <summary>
        /// The same parent walk as GetFullSource, over recipe_categories. For example, Cakes under
        /// Desserts yields "Desserts &gt; Cakes", the format LookupOrCreateCategoryTree accepts.
        /// </summary>
        public static string GetFullCategory(string categoryID)
        {
            string fullCategory = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select category_name, parent_category_id ");
                    sb.Append("from recipe_categories ");
                    sb.Append("where category_id = @category_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        // The parameter is bound once and its value is replaced at each level of
                        // the walk.
                        cmd.Parameters.Add(new SQLiteParameter("@category_id"));

                        string nextParent = categoryID;
                        while (StringUtils.IsNotEmpty(nextParent))
                        {
                            cmd.Parameters["@category_id"].Value = nextParent;

                            using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                            {
                                if (cdr.Read())
                                {
                                    // Adds " > " only before an existing deeper name, so a
                                    // one-level category returns just its name.
                                    if (StringUtils.IsNotEmpty(fullCategory)) fullCategory = " > " + fullCategory;
                                    fullCategory = cdr.GetString("category_name") + fullCategory;
                                    nextParent = cdr.GetString("parent_category_id");
                                }
                                else
                                {
                                    // An unknown ID ends the walk with whatever path has been
                                    // built.
                                    nextParent = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return fullCategory;
        }

        /// <summary>
        /// Returns the whole source folder tree from the root, without recipe leaves.
        /// includeOtherFolder appends an "Other" node with a null ID at the root.
        /// </summary>
        public static ObservableCollection<RecipeTreeComposite> GetSourceTree(bool includeOtherFolder)
        {
            return BuildRecipeTree(RecipeViewMode.Source, null, false, includeOtherFolder);
        }

        /// <summary>
        /// The category counterpart of GetSourceTree: folders only, built from the root.
        /// </summary>
        public static ObservableCollection<RecipeTreeComposite> GetCategoryTree(bool includeOtherFolder)
        {
            return BuildRecipeTree(RecipeViewMode.Category, null, false, includeOtherFolder);
        }

        #endregion

        #region recipe search

        /// <summary>
        /// Builds a list of recipes based on the passed in view mode.
        /// </summary>
        /// <param name="recipeViewMode">The recipe view mode</param>
        /// <returns>The recipe list</returns>
        public static ObservableCollection<RecipeTreeComposite> BuildRecipes(RecipeViewMode recipeViewMode, RecipeViewMode? folderNameViewMode = null)
        {
            // For grouping modes the result is a tree of folders with recipes as leaves, plus an
            // "Other" folder, and folder names are not filled in on the recipes.
            if (recipeViewMode.IsGrouping())
            {
                // build the recipes based on recipe tree - all the recipes get built under folders, there's no option to show this no folders.
                return BuildRecipeTree(recipeViewMode, null, true, true);
            }

            // A null id with a non-grouping mode adds no WHERE clause, so every recipe is returned
            // as a flat list sorted by name.
            return BuildRecipes(recipeViewMode, null, folderNameViewMode);
        }

        /// <summary>
        /// Returns recipes sorted by name, each with its photo, or the grayscale logo if it has
        /// none. For a grouping mode, id limits the result to one folder and a null or empty id
        /// returns only recipes whose grouping column is null. folderNameViewMode, when set and not
        /// None, also fills each recipe's FolderName.
        /// </summary>
        public static ObservableCollection<RecipeTreeComposite> BuildRecipes(RecipeViewMode recipeViewMode, string id, RecipeViewMode? folderNameViewMode = null)
        {
            ObservableCollection<RecipeTreeComposite> recipeItems = new ObservableCollection<RecipeTreeComposite>();

            try
            {
                // These three columns are always selected; the optional folder column is appended
                // after them with a leading comma.
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT r.recipe_id recipe_id, ");
                sb.Append("       r.recipe_name recipe_name, ");
                sb.Append("       r.photo photo ");

                // get the extra field
                if (folderNameViewMode != null
                    && folderNameViewMode != RecipeViewMode.None)
                {
                    // Hierarchical modes select only the recipe's raw folder ID; the full path is
                    // built per row after the query, because it needs a walk up the parent links.
                    if (folderNameViewMode.Value.IsHeirarchical())
                    {
                        sb.Append(", ");
                        sb.Append(folderNameViewMode.Value.RecipeFilterColumnName());
                        sb.Append(" folder_name_id ");
                    }
                    else
                    {
                        // Non-hierarchical modes take the folder name from the table joined below
                        // under alias x, so this select and that join must stay under the same
                        // conditions.
                        sb.Append(", x.");
                        sb.Append(folderNameViewMode.Value.ValueColumnName());
                        sb.Append(" folder_name ");
                    }
                }

                sb.Append("FROM recipes r ");

                // join with value table to get non-hierarchical extra field
                if (folderNameViewMode != null
                    && folderNameViewMode != RecipeViewMode.None
                    && !folderNameViewMode.Value.IsHeirarchical())
                {
                    // Range modes join on the value lying inside a range, and SQL BETWEEN includes
                    // both ends. A value of 30 with a range of 0 to 30 matches. LEFT OUTER keeps
                    // recipes that fall in no range, with folder_name null.
                    if (folderNameViewMode.Value.IsRange())
                    {
                        sb.Append("LEFT OUTER JOIN ");
                        sb.Append(folderNameViewMode.Value.ValueTableName());
                        sb.Append(" x ON ");
                        sb.Append(folderNameViewMode.Value.RecipeFilterColumnName());
                        sb.Append(" between x.");
                        sb.Append(folderNameViewMode.Value.BaseColumnName());
                        sb.Append("_low AND x.");
                        sb.Append(folderNameViewMode.Value.BaseColumnName());
                        sb.Append("_high ");
                    }
                    else
                    {
                        // Plain lookup tables join on equal IDs, prefix_id on the lookup side. The
                        // outer join keeps recipes with no value set.
                        sb.Append("LEFT OUTER JOIN ");
                        sb.Append(folderNameViewMode.Value.ValueTableName());
                        sb.Append(" x ON ");
                        sb.Append(folderNameViewMode.Value.RecipeFilterColumnName());
                        sb.Append(" = x.");
                        sb.Append(folderNameViewMode.Value.BaseColumnName());
                        sb.Append("_id ");
                    }
                }

                // if grouping.
                if (recipeViewMode.IsGrouping())
                {
                    string column = recipeViewMode.RecipeFilterColumnName();

                    // limit recipes to a single grouping
                    if (StringUtils.IsNotEmpty(id))
                    {
                        // For a range folder, the recipe's value must lie between that range's
                        // bounds, and the range row is picked by its ID. The INNER JOIN drops
                        // recipes outside every range.
                        if (recipeViewMode.IsRange())
                        {
                            string idColumn = recipeViewMode.BaseColumnName() + "_id";
                            string lowColumn = recipeViewMode.BaseColumnName() + "_low";
                            string highColumn = recipeViewMode.BaseColumnName() + "_high";

                            sb.Append("INNER JOIN ");
                            sb.Append(recipeViewMode.ValueTableName());
                            sb.Append(" x ON ");
                            sb.Append(recipeViewMode.RecipeFilterColumnName());
                            sb.Append(" between x.");
                            sb.Append(lowColumn);
                            sb.Append(" AND x.");
                            sb.Append(highColumn);
                            sb.Append(" WHERE x.");
                            sb.Append(idColumn);
                            sb.Append(" = @id_value ");
                        }
                        else if (recipeViewMode == RecipeViewMode.Rating)
                        {
                            // Rating folders carry IDs with a 'CONV:' prefix, so the stored rating
                            // gets the same prefix before it is compared. A rating of 4 becomes
                            // 'CONV:4'. A null rating gives null through the concatenation, and an
                            // empty one gives 'CONV:', which nullif turns into null. Neither one
                            // matches a folder.
                            sb.Append("WHERE nullif('CONV:' || ");
                            sb.Append(column);
                            sb.Append(",'CONV:') = @id_value ");
                        }
                        else
                        {
                            // Other grouping modes compare the recipe's column directly with the
                            // folder ID.
                            sb.Append("WHERE ");
                            sb.Append(column);
                            sb.Append(" = @id_value ");
                        }
                    }
                    // for this group, limit recipes to ones that don't belong to any other group.
                    else
                    {
                        // With no id, the query serves the "Other" folder. Only recipes whose
                        // grouping column is null are listed, including range modes, where the
                        // recipe's own value column is tested for null.
                        sb.Append("WHERE ");
                        sb.Append(column);
                        sb.Append(" is null ");
                    }
                }

                sb.Append("ORDER BY lower(r.recipe_name) ");

                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        // limit recipes to a single grouping
                        if (recipeViewMode.IsGrouping())
                        {
                            string column = recipeViewMode.RecipeFilterColumnName();
                            if (StringUtils.IsNotEmpty(id))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@id_value", id));
                            }
                        }

                        // Loaded once per call and shared by every recipe in the result that has
                        // no photo.
                        BitmapSource logo = ImageUtility.GetResourceImage("ui/images/logo 160 grayscale.png");
                        
                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                RecipeItem recipe = new RecipeItem();
                                recipe.ID = cdr.GetString("recipe_id");
                                recipe.Text = cdr.GetString("recipe_name");

                                // get the extra field
                                if (folderNameViewMode != null
                                    && folderNameViewMode != RecipeViewMode.None)
                                {
                                    // The folder ID is turned into a full path through a separate
                                    // lookup. Each of those lookups opens its own connection while
                                    // this reader is still open, one per recipe with a folder.
                                    if (folderNameViewMode.Value.IsHeirarchical())
                                    {
                                        string folderNameID = cdr.GetString("folder_name_id");
                                        if (StringUtils.IsNotEmpty(folderNameID))
                                        {
                                            // Only Category and Source build a path; any other
                                            // hierarchical mode leaves FolderName unset.
                                            switch (folderNameViewMode)
                                            {
                                                case RecipeViewMode.Category:
                                                    recipe.FolderName = GetFullCategory(folderNameID);
                                                    break;
                                                case RecipeViewMode.Source:
                                                    recipe.FolderName = GetFullSource(folderNameID);
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For joined modes the name comes straight from the query
                                        // and is null when the outer join found no match.
                                        recipe.FolderName = cdr.GetString("folder_name");
                                    }
                                }

                                // A null or zero-length blob counts as no photo. HasPhoto then
                                // keeps its default, and the shared logo is shown instead.
                                byte[] photoBytes = cdr.GetAllBytes("photo");
                                if (photoBytes != null && photoBytes.Length > 0)
                                {
                                    recipe.HasPhoto = true;
                                    recipe.Photo = ImageUtility.CreateImage(photoBytes);
                                }
                                else
                                {
                                    recipe.Photo = logo;
                                }

                                recipeItems.Add(recipe);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and returns the recipes read before it, possibly none.
                LogUtility.ProcessError(ex);
            }

            return recipeItems;
        }

        /// <summary>
        /// Builds a hierarchical list of recipe folders for the full tree.
        /// </summary>
        /// <param name="parent">The parent folder</param>
        /// <returns>The child folders of the parent folder</returns>
        public static ObservableCollection<RecipeTreeComposite> BuildRecipeTree(RecipeViewMode recipeViewMode, RecipeTreeComposite parent = null, bool showRecipes = false, bool includeOtherFolder = true)
        {
            // Collected first and filled out after the query's connection is closed, so recursion
            // does not hold this level's connection open.
            ObservableCollection<RecipeTreeComposite> recipeTreeComposites = new ObservableCollection<RecipeTreeComposite>();

            try
            {
                // Column names come from the mode's base name. For a base name b they are b_id,
                // b_name and b_order in the mode's value table.
                string idColumn = recipeViewMode.BaseColumnName() + "_id";
                string nameColumn = recipeViewMode.BaseColumnName() + "_name";
                string orderColumn = recipeViewMode.BaseColumnName() + "_order";

                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT ");
                sb.Append(idColumn);
                sb.Append(", ");
                sb.Append(nameColumn);
                sb.Append(" FROM ");
                sb.Append(recipeViewMode.ValueTableName());

                if (recipeViewMode.IsHeirarchical())
                {
                    // Hierarchical tables link to their parent through a column named parent_b_id
                    // for base name b. A null parent column marks a root folder.
                    string parentId = "parent_" + recipeViewMode.BaseColumnName() + "_id";
                    if (parent != null)
                    {
                        // The placeholder is named after the ID column, for example @b_id. It is
                        // bound to the parent's ID only under the same condition.
                        sb.Append(" WHERE ");
                        sb.Append(parentId);
                        sb.Append(" = @");
                        sb.Append(idColumn);
                    }
                    else
                    {
                        sb.Append(" WHERE ");
                        sb.Append(parentId);
                        sb.Append(" is null ");
                    }
                }

                // Siblings come back in their stored order, which UpdateCategoryTree and
                // UpdateSourceTree write as 1 to n.
                sb.Append(" ORDER BY ");
                sb.Append(orderColumn);

                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        if (recipeViewMode.IsHeirarchical() && parent != null)
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@" + idColumn, parent.ID));
                        }

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                // The mode creates the node type. A null node means the mode has
                                // no folder type, and that row is skipped.
                                RecipeTreeComposite composite = recipeViewMode.GetNodeInstance();
                                if (composite != null)
                                {
                                    composite.ID = cdr.GetString(idColumn);
                                    composite.Text = cdr.GetString(nameColumn);
                                    // Each folder records its parent so later moves and deletes
                                    // can read Parent.ID.
                                    composite.Parent = parent;

                                    recipeTreeComposites.Add(composite);
                                }
                            }
                        }
                    }
                }

                // go through each folder
                foreach (RecipeTreeComposite composite in recipeTreeComposites)
                {
                    // add subfolders
                    if (recipeViewMode.IsHeirarchical())
                    {
                        // Builds this folder's subtree recursively, with one query per folder.
                        // This replaces the node's Children with the subfolders before recipes are
                        // appended.
                        composite.Children = BuildRecipeTree(recipeViewMode, composite, showRecipes, includeOtherFolder);
                    }

                    // add recipes
                    if (showRecipes)
                    {
                        // Recipes are added after the subfolders and include only direct members,
                        // whose column equals this folder's ID; recipes of subfolders stay in
                        // those subfolders.
                        foreach (RecipeItem recipeItem in BuildRecipes(recipeViewMode, composite.ID, null))
                        {
                            // Recipe leaves point at their folder, which CreateRecipe and
                            // UpdateRecipeParent later read to decide which column to write.
                            recipeItem.Parent = composite;
                            composite.Children.Add(recipeItem);
                        }
                    }
                }

                if (includeOtherFolder)
                {
                    // add an "other" node for recipes that have no category
                    if (parent == null || (!recipeViewMode.IsHeirarchical()))
                    {
                        // Hierarchical modes add "Other" only at the root, where parent is null.
                        // Flat modes add it once, after all their folders.
                        RecipeTreeComposite composite = recipeViewMode.GetNodeInstance();
                        if (composite != null)
                        {
                            // A null ID is what makes BuildRecipes select recipes whose grouping
                            // column is null. UpdateRecipeParent then writes null (or clears the
                            // rating) when a recipe is dropped here.
                            composite.ID = null;
                            composite.Text = "Other";
                            composite.Parent = null;
                            
                            recipeTreeComposites.Add(composite);

                            // add recipes
                            if (showRecipes)
                            {
                                // Fills "Other" with the recipes that belong to no folder of this
                                // mode.
                                foreach (RecipeItem recipeItem in BuildRecipes(recipeViewMode, null, null))
                                {
                                    recipeItem.Parent = composite;
                                    composite.Children.Add(recipeItem);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, returns whatever folders were gathered; their children may be
                // incomplete.
                LogUtility.ProcessError(ex);
            }

            return recipeTreeComposites;
        }

        #endregion

        #region recipe maintenance

        /// <summary>
        /// Gets the passed in recipe.
        /// </summary>
        /// <param name="recipeID">The ID of the recipe to return</param>
        /// <returns>The recipe</returns>
        public static Recipe GetRecipe(string recipeID)
        {
            // Null when the recipe is missing or any step fails, including failures in the
            // ingredient, instruction or side dish loads made inside this try.
            Recipe recipe = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select r.recipe_id recipe_id, ");
                    sb.Append("       r.recipe_name recipe_name, ");
                    sb.Append("       r.description description, ");
                    // Casting to "number" gives numeric affinity in SQLite, so a yield stored as
                    // text such as '2.5' is read back as the number 2.5.
                    sb.Append("       cast(r.yield as number) yield, ");
                    sb.Append("       r.yield_uom_id yield_uom_id, ");
                    sb.Append("       yu.yield_uom yield_uom, ");
                    sb.Append("       r.servings servings, ");
                    sb.Append("       r.source_id source_id, ");
                    sb.Append("       rs.source_name source, ");
                    sb.Append("       r.source_page source_page, ");
                    sb.Append("       r.author_id author_id, ");
                    sb.Append("       ra.author_name author, ");
                    sb.Append("       r.notes notes, ");
                    sb.Append("       r.photo photo, ");
                    sb.Append("       r.rating rating, ");
                    sb.Append("       r.prep_time_hrs prep_time_hrs, ");
                    sb.Append("       r.prep_time_min prep_time_min, ");
                    sb.Append("       r.cook_time_hrs cook_time_hrs, ");
                    sb.Append("       r.cook_time_min cook_time_min, ");
                    sb.Append("       r.total_time_hrs total_time_hrs, ");
                    sb.Append("       r.total_time_min total_time_min, ");
                    sb.Append("       r.difficulty_id difficulty_id, ");
                    sb.Append("       rd.difficulty_name difficulty, ");
                    sb.Append("       r.category_id category_id, ");
                    sb.Append("       rc.category_name category, ");
                    sb.Append("       r.entered_price entered_price, ");
                    sb.Append("       r.calculated_price calculated_price, ");
                    sb.Append("       r.url url, ");
                    sb.Append("       r.nutrition nutrition, ");
                    // The subquery returns the most recent plan date on or before today. Future
                    // plans are excluded, and julianday compares the dates as day numbers, so
                    // descending order puts the latest first. It is null if the recipe was never
                    // planned.
                    sb.Append("       (select pm.plan_date ");
                    sb.Append("        from planned_meals pm ");
                    sb.Append("        inner join planned_recipes pr ");
                    sb.Append("           on pm.meal_plan_id = pr.meal_plan_id ");
                    sb.Append("           and pr.recipe_id = r.recipe_id ");
                    sb.Append("           and julianday(pm.plan_date) <= julianday(current_date) ");
                    sb.Append("        order by julianday(pm.plan_date) desc) date_last_planned ");
                    sb.Append("from recipes r ");
                    // Outer joins keep the recipe when a foreign key is null or dangling; the
                    // matching name column is then null.
                    sb.Append("left outer join yield_uoms yu on r.yield_uom_id = yu.yield_uom_id ");
                    sb.Append("left outer join recipe_sources rs on r.source_id = rs.source_id ");
                    sb.Append("left outer join recipe_authors ra on r.author_id = ra.author_id ");
                    sb.Append("left outer join recipe_difficulties rd on r.difficulty_id = rd.difficulty_id ");
                    sb.Append("left outer join recipe_categories rc on r.category_id = rc.category_id ");
                    // Only the first matching row is mapped into the Recipe.
                    sb.Append("where r.recipe_id = @recipe_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            if (cdr.Read())
                            {
                                recipe = new Recipe();
                                recipe.ID = cdr.GetString("recipe_id");
                                recipe.Name = cdr.GetString("recipe_name");
                                recipe.Description = cdr.GetString("description");
                                recipe.Yield = cdr.GetNullableDouble("yield");
                                recipe.YieldUomID = cdr.GetString("yield_uom_id");
                                recipe.YieldUom = cdr.GetString("yield_uom");
                                recipe.Servings = cdr.GetNullableDouble("servings");
                                recipe.SourceID = cdr.GetString("source_id");
                                recipe.Source = cdr.GetString("source");
                                recipe.SourcePage = cdr.GetString("source_page");
                                recipe.AuthorID = cdr.GetString("author_id");
                                recipe.Author = cdr.GetString("author");
                                recipe.Notes = cdr.GetString("notes");
                                recipe.Rating = cdr.GetNullableInt16("rating");
                                recipe.PrepTimeHours = cdr.GetNullableDouble("prep_time_hrs");
                                recipe.PrepTimeMinutes = cdr.GetNullableDouble("prep_time_min");
                                recipe.CookTimeHours = cdr.GetNullableDouble("cook_time_hrs");
                                recipe.CookTimeMinutes = cdr.GetNullableDouble("cook_time_min");
                                recipe.TotalTimeHours = cdr.GetNullableDouble("total_time_hrs");
                                recipe.TotalTimeMinutes = cdr.GetNullableDouble("total_time_min");
                                recipe.DifficultyID = cdr.GetString("difficulty_id");
                                recipe.Difficulty = cdr.GetString("difficulty");
                                recipe.CategoryID = cdr.GetString("category_id");
                                recipe.Category = cdr.GetString("category");
                                recipe.EnteredPrice = cdr.GetNullableDouble("entered_price");
                                recipe.CalculatedPrice = cdr.GetNullableDouble("calculated_price");
                                recipe.URL = cdr.GetString("url");
                                recipe.Nutrition = cdr.GetString("nutrition");
                                recipe.DateLastPlanned = cdr.GetNullableDateTime("date_last_planned");
                                
                                // get ingredients
                                recipe.Ingredients = RecipeIngredientDAO.GetIngredients(recipeID);

                                // get instructions
                                recipe.Instructions = RecipeInstructionDAO.GetInstructions(recipeID);

                                // get side dishes
                                recipe.SideDishes = RecipeSideDishDAO.GetSideDishes(recipeID);

                                // get photo
                                byte[] photo = cdr.GetAllBytes("photo");
                                // Both images are built from the same stored bytes, the full photo
                                // and a separate thumbnail. With no photo, both properties stay
                                // unset.
                                if (photo != null && photo.Length > 0)
                                {
                                    recipe.Photo = ImageUtility.CreateImage(photo);
                                    recipe.ThumbnailPhoto = ImageUtility.CreateImage(photo, 0, 180);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and returns null, or a Recipe whose later fields were never filled if the
                // failure came after it was created.
                LogUtility.ProcessError(ex);
            }

            return recipe;
        }

        /// <summary>
        /// Finds a recipe ID by name without regard to case, since both sides are lowercased. It
        /// runs through the caller's transaction, and a null name makes ToLower throw to the
        /// caller.
        /// </summary>
        public static string LookupRecipe(SQLiteTransaction trans, string recipeName)
        {
            return (string)CommonDAO.LookupSingleValue(trans,
                "select recipe_id from recipes where lower(recipe_name) = ?",
                recipeName.ToLower());
        }

        /// <summary>
        /// This method checks to see if the passed in recipe already exists.
        /// </summary>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe exists</returns>
        public static bool ImportingRecipeAlreadyExists(ImportingRecipe recipe)
        {
            // Candidates share the name without regard to case. Each one is loaded in full with
            // GetRecipe and compared field by field with EqualsImportingRecipe. Any error counts
            // as "does not exist".
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select recipe_id ");
                    sb.Append("from recipes ");
                    sb.Append("where lower(recipe_name) = @recipe_name ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        // Lowercasing the parameter matches lower(recipe_name) in the query, so
                        // "Apple Pie" finds "apple pie".
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_name", recipe.Name.ToLower()));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                // GetRecipe opens its own connection while this reader is still
                                // open.
                                Recipe existingRecipe = GetRecipe(cdr.GetString("recipe_id"));
                                if (existingRecipe.EqualsImportingRecipe(recipe))
                                {
                                    // Returning here disposes the reader, command and connection
                                    // through the enclosing using blocks.
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return false;
        }

        /// <summary>
        /// This method creates a new recipe.
        /// </summary>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe was saved</returns>
        public static bool CreateRecipe(RecipeItem recipe)
        {
            // The folder the new recipe was created under decides which foreign key it gets. A
            // category folder sets category_id, a source folder sets source_id, and any other
            // parent leaves both null.
            string parentCategoryID = recipe.Parent is RecipeCategory ? recipe.Parent.ID : null;
            string parentSourceID = recipe.Parent is RecipeSource ? recipe.Parent.ID : null;
            
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("insert into recipes ( ");
                        sb.Append("     recipe_id, recipe_name, category_id, source_id) ");
                        sb.Append("values (");
                        sb.Append("     @recipe_id, @recipe_name, @category_id, @source_id) ");

                        // The new ID is taken inside the same transaction as the insert that uses
                        // it.
                        string recipeID = CommonDAO.GetNewID(trans, "recipes", "recipe_id");

                        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn, trans))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));
                            cmd.Parameters.Add(new SQLiteParameter("@recipe_name", recipe.Text));
                            cmd.Parameters.Add(new SQLiteParameter("@category_id", parentCategoryID));
                            cmd.Parameters.Add(new SQLiteParameter("@source_id", parentSourceID));

                            cmd.ExecuteNonQuery();

                            // The generated ID is copied back to the caller's item only after the
                            // insert has run.
                            recipe.ID = recipeID;
                        }

                        // Without this commit, disposing the transaction would discard the insert.
                        trans.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failure before the commit leaves the transaction uncommitted when it is
                // disposed, so no row is kept.
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method renames the passed in recipe.
        /// </summary>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe was saved</returns>
        public static bool RenameRecipe(RecipeItem recipe)
        {
            // A single UPDATE with no transaction. It returns true whenever no exception occurs,
            // even if no row had that ID.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipes ");
                    sb.Append("set recipe_name = @recipe_name ");
                    sb.Append("where recipe_id = @recipe_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_name", recipe.Text));
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method automatically creates dependencies for the passed in recipe;
        /// this is only intended for recipes that are being imported.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe was saved</returns>
        private static bool AutoCreateRecipeDependencies(SQLiteTransaction trans, Recipe recipe)
        {
            // create new yield uom if needed
            if (StringUtils.IsNotEmpty(recipe.YieldUom))
            {
                // Resolves the yield unit by name, creating it if needed, and replaces any ID
                // already on the recipe. "Cups" reuses an existing "cups" row.
                recipe.YieldUomID = LookupOrCreateYieldUom(trans, recipe.YieldUom);
                if (StringUtils.IsEmpty(recipe.YieldUomID))
                {
                    // The error dialog and false return make SaveRecipe roll back everything
                    // written so far in the transaction.
                    DialogUtility.ShowError("Could not create recipe yield uom " + recipe.YieldUom);
                    return false;
                }
            }
            else
            {
                // With no unit name, the ID is cleared so the saved row has no yield unit.
                recipe.YieldUomID = null;
            }

            // if recipe is importing, the import utility might've translated the category and source to other values, so blow in 
            // the translated valued here
            if (recipe is ImportingRecipe)
            {
                // Imported recipes carry full paths such as "Desserts > Cakes". These always
                // override the IDs: every missing level is created, or the ID is cleared when the
                // path is empty.
                ImportingRecipe importRecipe = (ImportingRecipe)recipe;

                if (StringUtils.IsNotEmpty(importRecipe.ImportFullCategory))
                {
                    recipe.CategoryID = LookupOrCreateCategoryTree(trans, importRecipe.ImportFullCategory);
                    if (StringUtils.IsEmpty(recipe.CategoryID))
                    {
                        DialogUtility.ShowError("Could not create recipe category tree " + importRecipe.ImportFullCategory);
                        return false;
                    }
                }
                else
                {
                    recipe.CategoryID = null;
                }

                if (StringUtils.IsNotEmpty(importRecipe.ImportFullSource))
                {
                    recipe.SourceID = LookupOrCreateSourceTree(trans, importRecipe.ImportFullSource);
                    if (StringUtils.IsEmpty(recipe.SourceID))
                    {
                        DialogUtility.ShowError("Could not create recipe source tree " + importRecipe.ImportFullSource);
                        return false;
                    }
                }
                else
                {
                    recipe.SourceID = null;
                }
            }
            else
            {
                // For normal saves, a name is resolved only when no ID is set yet, so an ID the
                // user already chose is kept. The name goes through the tree lookup, so a name
                // with no " > " is found or created at root level.
                if (StringUtils.IsNotEmpty(recipe.Source) && StringUtils.IsEmpty(recipe.SourceID))
                {
                    recipe.SourceID = LookupOrCreateSourceTree(trans, recipe.Source);
                    if (StringUtils.IsEmpty(recipe.SourceID))
                    {
                        DialogUtility.ShowError("Could not create recipe source " + recipe.Source);
                        return false;
                    }
                }

                if (StringUtils.IsNotEmpty(recipe.Category) && StringUtils.IsEmpty(recipe.CategoryID))
                {
                    recipe.CategoryID = LookupOrCreateCategoryTree(trans, recipe.Category);
                    if (StringUtils.IsEmpty(recipe.CategoryID))
                    {
                        DialogUtility.ShowError("Could not create recipe category " + recipe.Category);
                        return false;
                    }
                }
            }

            // no author
            if (StringUtils.IsNotEmpty(recipe.Author) && !StringUtils.Equals(recipe.Author, "(None)"))
            {
                // An empty author, or the literal "(None)", clears the author. Any other name is
                // matched without regard to case or created.
                recipe.AuthorID = LookupOrCreateAuthor(trans, recipe.Author);
                if (StringUtils.IsEmpty(recipe.AuthorID))
                {
                    DialogUtility.ShowError("Could not create recipe author " + recipe.Author);
                    return false;
                }
            }
            else
            {
                recipe.AuthorID = null;
            }

            // no difficulty
            if (StringUtils.IsNotEmpty(recipe.Difficulty))
            {
                // Difficulty follows the same rule: a name is found or created, and an empty name
                // clears the ID.
                recipe.DifficultyID = LookupOrCreateDifficulty(trans, recipe.Difficulty);
                if (StringUtils.IsEmpty(recipe.DifficultyID))
                {
                    DialogUtility.ShowError("Could not create recipe difficulty " + recipe.Difficulty);
                    return false;
                }
            }
            else
            {
                recipe.DifficultyID = null;
            }

            // Reaching here means every named dependency now has an ID the recipe row can
            // reference.
            return true;
        }

        /// <summary>
        /// This method saves a recipe.
        /// </summary>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe was saved</returns>
        public static bool SaveRecipe(Recipe recipe)
        {
            // No try here, so an exception from a step that does not catch its own errors
            // propagates to the caller after the using blocks dispose the transaction.
            bool saved = false;

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // Dependencies come first so their IDs are set before the recipe row is
                    // written.
                    saved = AutoCreateRecipeDependencies(trans, recipe);

                    // The recipe row is written before its children so a new recipe already has
                    // the ID the child DAOs need. Each step runs only if every earlier step
                    // succeeded.
                    if (saved) saved = SaveRecipe(trans, recipe);
                    if (saved) saved = RecipeIngredientDAO.SaveRecipeIngredients(trans, recipe);
                    if (saved) saved = RecipeInstructionDAO.SaveRecipeInstructions(trans, recipe);
                    if (saved) saved = RecipeSideDishDAO.SaveRecipeSideDishes(trans, recipe);
                    
                    // Commits all or nothing: any false from a step rolls back the dependencies,
                    // the recipe row and its children together.
                    if (saved)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                    }
                }
            }
            
            return saved;
        }

        /// <summary>
        /// This method saves the passed in recipe.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="recipe">The recipe to save</param>
        /// <returns>Whether or not the recipe was saved</returns>
        private static bool SaveRecipe(SQLiteTransaction trans, Recipe recipe)
        {
            // A non-empty ID means the recipe already exists and is updated; otherwise it is
            // inserted and gets a new ID.
            if (StringUtils.IsNotEmpty(recipe.ID))
            {
                return UpdateRecipe(trans, recipe);
            }
            
            return InsertRecipe(trans, recipe);
        }

        /// <summary>
        /// This method inserts a new recipe to the database.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="recipe">The recipe to insert</param>
        /// <returns>Whether or not the recipe was inserted</returns>
        private static bool InsertRecipe(SQLiteTransaction trans, Recipe recipe)
        {
            try
            {
                // The column list and the values list must stay in the same order and count; each
                // placeholder is bound by name below.
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into recipes ( ");
                sb.Append("     recipe_id, recipe_name, description, ");
                sb.Append("     yield, yield_uom_id, ");
                sb.Append("     servings, source_id, ");
                sb.Append("     source_page, author_id, notes, ");
                sb.Append("     photo, rating, url, ");
                sb.Append("     prep_time_hrs, prep_time_min, ");
                sb.Append("     cook_time_hrs, cook_time_min, ");
                sb.Append("     total_time_hrs, total_time_min, ");
                sb.Append("     difficulty_id, category_id, ");
                sb.Append("     entered_price, calculated_price, ");
                sb.Append("     nutrition) ");
                sb.Append("values (");
                sb.Append("     @recipe_id, @recipe_name, @description, ");
                sb.Append("     @yield, @yield_uom_id, ");
                sb.Append("     @servings, @source_id, ");
                sb.Append("     @source_page, @author_id, @notes, ");
                sb.Append("     @photo, @rating, @url, ");
                sb.Append("     @prep_time_hrs, @prep_time_min, ");
                sb.Append("     @cook_time_hrs, @cook_time_min, ");
                sb.Append("     @total_time_hrs, @total_time_min, ");
                sb.Append("     @difficulty_id, @category_id, ");
                sb.Append("     @entered_price, @calculated_price, ");
                sb.Append("     @nutrition) ");

                // Generated in the caller's transaction so the ID and the insert share its
                // outcome.
                string recipeID = CommonDAO.GetNewID(trans, "recipes", "recipe_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_name", recipe.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@description", recipe.Description));
                    cmd.Parameters.Add(new SQLiteParameter("@yield", recipe.Yield));
                    cmd.Parameters.Add(new SQLiteParameter("@yield_uom_id", recipe.YieldUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@servings", recipe.Servings));
                    cmd.Parameters.Add(new SQLiteParameter("@source_id", recipe.SourceID));
                    cmd.Parameters.Add(new SQLiteParameter("@source_page", recipe.SourcePage));
                    cmd.Parameters.Add(new SQLiteParameter("@author_id", recipe.AuthorID));
                    cmd.Parameters.Add(new SQLiteParameter("@notes", recipe.Notes));
                    // The photo is stored as JPEG bytes encoded from the recipe's current image.
                    cmd.Parameters.Add(new SQLiteParameter("@photo", ImageUtility.EncodeImage(recipe.Photo, ".jpg")));
                    cmd.Parameters.Add(new SQLiteParameter("@rating", recipe.Rating));
                    cmd.Parameters.Add(new SQLiteParameter("@url", recipe.URL));
                    cmd.Parameters.Add(new SQLiteParameter("@prep_time_hrs", recipe.PrepTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@prep_time_min", recipe.PrepTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@cook_time_hrs", recipe.CookTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@cook_time_min", recipe.CookTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@total_time_hrs", recipe.TotalTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@total_time_min", recipe.TotalTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@difficulty_id", recipe.DifficultyID));
                    cmd.Parameters.Add(new SQLiteParameter("@category_id", recipe.CategoryID));
                    cmd.Parameters.Add(new SQLiteParameter("@entered_price", recipe.EnteredPrice));
                    cmd.Parameters.Add(new SQLiteParameter("@calculated_price", recipe.CalculatedPrice));
                    cmd.Parameters.Add(new SQLiteParameter("@nutrition", recipe.Nutrition));
                    
                    cmd.ExecuteNonQuery();

                    // The ID is set only after the insert succeeds, so the child saves that follow
                    // in SaveRecipe see it.
                    recipe.ID = recipeID;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method updates the passed in recipe.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="recipe">The recipe</param>
        /// <returns>Whether or not the recipe was updated</returns>
        private static bool UpdateRecipe(SQLiteTransaction trans, Recipe recipe)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update recipes set ");
                sb.Append("     recipe_name = @recipe_name, ");
                sb.Append("     description = @description, ");
                sb.Append("     yield = @yield, ");
                sb.Append("     yield_uom_id = @yield_uom_id, ");
                sb.Append("     servings = @servings, ");
                sb.Append("     source_id = @source_id, ");
                sb.Append("     source_page = @source_page, ");
                sb.Append("     author_id = @author_id, ");
                sb.Append("     notes = @notes, ");

                // The photo column is rewritten only when the photo changed, which avoids encoding
                // the image again on every save.
                if (recipe.PhotoChanged)
                {
                    sb.Append("     photo = @photo, ");
                }

                sb.Append("     rating = @rating, ");
                sb.Append("     url = @url, ");
                sb.Append("     prep_time_hrs = @prep_time_hrs, ");
                sb.Append("     prep_time_min = @prep_time_min, ");
                sb.Append("     cook_time_hrs = @cook_time_hrs, ");
                sb.Append("     cook_time_min = @cook_time_min, ");
                sb.Append("     total_time_hrs = @total_time_hrs, ");
                sb.Append("     total_time_min = @total_time_min, ");
                sb.Append("     difficulty_id = @difficulty_id, ");
                sb.Append("     category_id = @category_id, ");
                sb.Append("     entered_price = @entered_price, ");
                sb.Append("     calculated_price = @calculated_price, ");
                // nutrition is the last assignment and has no trailing comma, so anything inserted
                // after it must add one.
                sb.Append("     nutrition = @nutrition ");
                sb.Append("where recipe_id = @recipe_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_name", recipe.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@description", recipe.Description));
                    cmd.Parameters.Add(new SQLiteParameter("@yield", recipe.Yield));
                    cmd.Parameters.Add(new SQLiteParameter("@yield_uom_id", recipe.YieldUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@servings", recipe.Servings));
                    cmd.Parameters.Add(new SQLiteParameter("@source_id", recipe.SourceID));
                    cmd.Parameters.Add(new SQLiteParameter("@source_page", recipe.SourcePage));
                    cmd.Parameters.Add(new SQLiteParameter("@author_id", recipe.AuthorID));
                    cmd.Parameters.Add(new SQLiteParameter("@notes", recipe.Notes));

                    // The same flag controls both the SQL and this parameter, so @photo is bound
                    // exactly when the statement uses it.
                    if (recipe.PhotoChanged)
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@photo", ImageUtility.EncodeImage(recipe.Photo, ".jpg")));
                    }

                    cmd.Parameters.Add(new SQLiteParameter("@rating", recipe.Rating));
                    cmd.Parameters.Add(new SQLiteParameter("@url", recipe.URL));
                    cmd.Parameters.Add(new SQLiteParameter("@prep_time_hrs", recipe.PrepTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@prep_time_min", recipe.PrepTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@cook_time_hrs", recipe.CookTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@cook_time_min", recipe.CookTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@total_time_hrs", recipe.TotalTimeHours));
                    cmd.Parameters.Add(new SQLiteParameter("@total_time_min", recipe.TotalTimeMinutes));
                    cmd.Parameters.Add(new SQLiteParameter("@difficulty_id", recipe.DifficultyID));
                    cmd.Parameters.Add(new SQLiteParameter("@category_id", recipe.CategoryID));
                    cmd.Parameters.Add(new SQLiteParameter("@entered_price", recipe.EnteredPrice));
                    cmd.Parameters.Add(new SQLiteParameter("@calculated_price", recipe.CalculatedPrice));
                    cmd.Parameters.Add(new SQLiteParameter("@nutrition", recipe.Nutrition));
                    // The key is bound last but by name, so its place in the list does not matter.
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));

                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a recipe and everything that refers to it, using one command that holds several
        /// statements and shares one parameter. Shopping-list links to the recipe's ingredients go
        /// first, because their subquery needs the ingredient rows that the next statement removes.
        /// Side-dish links are removed in both directions. Finally, planned meals left with no note
        /// and nothing planned in them are removed.
        /// </summary>
        public static bool DeleteRecipe(string recipeID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from shopping_list_entry_recipe_ingredients ");
                    sb.Append("where recipe_ingredient_id in (select recipe_ingredient_id ");
                    sb.Append("                               from recipe_ingredients ");
                    sb.Append("                               where recipe_id = @recipe_id); ");

                    sb.Append("delete from recipe_ingredients where recipe_id = @recipe_id; ");
                    sb.Append("delete from recipe_instructions where recipe_id = @recipe_id; ");
                    sb.Append("delete from recipe_side_dishes where main_recipe_id = @recipe_id; ");
                    sb.Append("delete from recipe_side_dishes where side_recipe_id = @recipe_id; ");
                    sb.Append("delete from planned_recipes where recipe_id = @recipe_id; ");
                    sb.Append("delete from shopping_list_recipes where recipe_id = @recipe_id; ");
                    sb.Append("delete from recipes where recipe_id = @recipe_id; ");
                    sb.Append("delete ");
                    sb.Append("from planned_meals ");
                    sb.Append("where note is null ");
                    sb.Append("  and meal_plan_id not in (select meal_plan_id from planned_recipes) ");
                    sb.Append("  and meal_plan_id not in (select meal_plan_id from planned_restaurants) ");
                    sb.Append("  and meal_plan_id not in (select meal_plan_id from planned_non_recipe_food) ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));
                        cmd.ExecuteNonQuery();
                    }
                }

                // True means no statement threw; the statements do not report whether the recipe
                // existed.
                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }
        #endregion

        #region folder maintenance

        /// <summary>
        /// This method creates a category.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="category">The category to create</param>
        /// <returns>Whether or not the category was created</returns>
        public static bool CreateCategory(SQLiteTransaction trans, RecipeCategory category)
        {
            try
            {
                // A category with no Parent is inserted with a null parent, which makes it a root
                // folder.
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into recipe_categories ( ");
                sb.Append("     category_id, category_name, parent_category_id) ");
                sb.Append("values (");
                sb.Append("     @category_id, @category_name, @parent_category_id) ");

                string categoryID = CommonDAO.GetNewID(trans, "recipe_categories", "category_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@category_id", categoryID));
                    cmd.Parameters.Add(new SQLiteParameter("@category_name", category.Text));
                    cmd.Parameters.Add(new SQLiteParameter("@parent_category_id", category.Parent == null ? null : category.Parent.ID));

                    cmd.ExecuteNonQuery();

                    // The generated ID is written back to the caller's object once the insert has
                    // run.
                    category.ID = categoryID;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method creates a new category.
        /// </summary>
        /// <param name="category">The category</param>
        /// <returns>Whether or not the category was saved</returns>
        public static bool CreateCategory(RecipeCategory category)
        {
            // Wraps the transactional overload in its own connection and transaction and commits
            // only if it reports success.
            bool saved = false;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        saved = CreateCategory(trans, category);
                        
                        if (saved)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                saved = false;
            }

            return saved;
        }

        /// <summary>
        /// This method renames the passed in category.
        /// </summary>
        /// <param name="category">The category</param>
        /// <returns>Whether or not the category was saved</returns>
        public static bool RenameCategory(RecipeCategory category)
        {
            // Changes only the name; the parent and order columns are left alone.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_categories ");
                    sb.Append("set category_name = @category_name ");
                    sb.Append("where category_id = @category_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@category_name", category.Text));
                        cmd.Parameters.Add(new SQLiteParameter("@category_id", category.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a recipe category.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="category">The recipe category to delete</param>
        /// <returns>Whether or not the recipe category was deleted</returns>
        public static bool DeleteCategory(SQLiteTransaction trans, RecipeCategory category)
        {
            // Recipes in the deleted category move up to its parent, or to no category (the
            // "Other" folder) at root level. They are moved before the category row is deleted.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update recipes set category_id = @parent_category_id where category_id = @category_id; ");
                sb.Append("delete from recipe_categories where category_id = @category_id; ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    // The parent ID comes from the in-memory Parent, so the caller must set it
                    // correctly for the move to land in the right place.
                    cmd.Parameters.Add(new SQLiteParameter("@parent_category_id", category.Parent == null ? null : category.Parent.ID));
                    cmd.Parameters.Add(new SQLiteParameter("@category_id", category.ID));
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets a list of the subcategories for the passed in category category.
        /// </summary>
        /// <param name="parent">The category</param>
        /// <returns>The list of category categories</returns>
        private static List<RecipeCategory> GetChildSubtree(RecipeCategory parent)
        {
            // Lists every descendant depth-first, each child followed by its own subtree. A with
            // children B and C, where B has D, gives [B, D, C]. Each recursive call opens a
            // connection while this one's reader is still open.
            List<RecipeCategory> subtree = new List<RecipeCategory>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select category_id ");
                    sb.Append("from recipe_categories ");
                    sb.Append("where parent_category_id = @parent_category_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        // Only ID and Parent are filled on each child, which is all DeleteCategory
                        // needs.
                        cmd.Parameters.Add(new SQLiteParameter("@parent_category_id", parent.ID));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                RecipeCategory child = new RecipeCategory();
                                child.ID = cdr.GetString("category_id");
                                child.Parent = parent;
                                subtree.Add(child);

                                // Save subtree
                                foreach (RecipeCategory descendant in GetChildSubtree(child))
                                {
                                    subtree.Add(descendant);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return subtree;
        }

        /// <summary>
        /// Deletes a recipe category.
        /// </summary>
        /// <param name="category">The recipe category to delete</param>
        /// <returns>Whether or not the recipe category was deleted</returns>
        public static bool DeleteCategory(RecipeCategory category)
        {
            // Deletes a category and its whole subtree in one transaction and reports whether
            // every delete succeeded.
            bool deleted = false;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        Stack<RecipeCategory> stack = new Stack<RecipeCategory>();
                        // The target is pushed first and its descendants after, so it is popped
                        // and deleted last.
                        stack.Push(category);

                        foreach (RecipeCategory cat in GetChildSubtree(category))
                        {
                            stack.Push(cat);
                        }

                        // Pops run in reverse list order. For A with [B, D, C], the order is C, D,
                        // B, A. D's recipes move to B before B goes, then B's move to A, and
                        // finally A's move to A's parent, so no recipe is left pointing at a
                        // deleted category.
                        while (stack.Count > 0)
                        {
                            deleted = DeleteCategory(trans, stack.Pop());
                            // Stops at the first failure, leaving deleted false so the rollback
                            // below undoes the earlier deletes.
                            if (!deleted) break;
                        }

                        if (deleted)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                deleted = false;
            }

            return deleted;
        }
        
        /// <summary>
        /// This method creates a source.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="source">The source to create</param>
        /// <returns>Whether or not the source was created</returns>
        public static bool CreateSource(SQLiteTransaction trans, RecipeSource source)
        {
            // Mirrors CreateCategory for recipe_sources. A null Parent makes a root source.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into recipe_sources ( ");
                sb.Append("     source_id, source_name, parent_source_id) ");
                sb.Append("values (");
                sb.Append("     @source_id, @source_name, @parent_source_id) ");

                string sourceID = CommonDAO.GetNewID(trans, "recipe_sources", "source_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@source_id", sourceID));
                    cmd.Parameters.Add(new SQLiteParameter("@source_name", source.Text));
                    cmd.Parameters.Add(new SQLiteParameter("@parent_source_id", source.Parent == null ? null : source.Parent.ID));

                    cmd.ExecuteNonQuery();

                    source.ID = sourceID;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }

        }

        /// <summary>
        /// This method creates a new source.
        /// </summary>
        /// <param name="source">The source</param>
        /// <returns>Whether or not the source was saved</returns>
        public static bool CreateSource(RecipeSource source)
        {
            // Its own transaction, committed only if the insert reports success.
            bool saved = false;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        saved = CreateSource(trans, source);
                        
                        if (saved)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                saved = false;
            }

            return saved;
        }

        /// <summary>
        /// This method renames the passed in source.
        /// </summary>
        /// <param name="source">The source</param>
        /// <returns>Whether or not the source was saved</returns>
        public static bool RenameSource(RecipeSource source)
        {
            // Only the name changes; the parent and order stay as they are.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_sources ");
                    sb.Append("set source_name = @source_name ");
                    sb.Append("where source_id = @source_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@source_name", source.Text));
                        cmd.Parameters.Add(new SQLiteParameter("@source_id", source.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a recipe source.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="source">The recipe source to delete</param>
        /// <returns>Whether or not the recipe source was deleted</returns>
        public static bool DeleteSource(SQLiteTransaction trans, RecipeSource source)
        {
            // Recipes of the deleted source are reassigned to its parent source, or to none at the
            // root, before the source row goes.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update recipes set source_id = @parent_source_id where source_id = @source_id; ");
                sb.Append("delete from recipe_sources where source_id = @source_id; ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@parent_source_id", source.Parent == null ? null : source.Parent.ID));
                    cmd.Parameters.Add(new SQLiteParameter("@source_id", source.ID));
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets a list of the subsources for the passed in source source.
        /// </summary>
        /// <param name="parent">The source</param>
        /// <returns>The list of source sources</returns>
        private static List<RecipeSource> GetChildSubtree(RecipeSource parent)
        {
            // The same depth-first listing as the category GetChildSubtree, with each source's
            // Parent set to the source it was found under.
            List<RecipeSource> subtree = new List<RecipeSource>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select source_id ");
                    sb.Append("from recipe_sources ");
                    sb.Append("where parent_source_id = @parent_source_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parent_source_id", parent.ID));

                        using (SQLiteCustomDataReader cdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (cdr.Read())
                            {
                                RecipeSource child = new RecipeSource();
                                child.ID = cdr.GetString("source_id");
                                child.Parent = parent;
                                subtree.Add(child);

                                // Save subtree
                                foreach (RecipeSource descendant in GetChildSubtree(child))
                                {
                                    subtree.Add(descendant);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return subtree;
        }

        /// <summary>
        /// Deletes a recipe source.
        /// </summary>
        /// <param name="source">The recipe source to delete</param>
        /// <returns>Whether or not the recipe source was deleted</returns>
        public static bool DeleteSource(RecipeSource source)
        {
            // Deletes the source subtree from the deepest and last-listed entries upward, so every
            // recipe ends up under the deleted source's parent.
            bool deleted = false;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        Stack<RecipeSource> stack = new Stack<RecipeSource>();
                        // The target is pushed first so it is popped and deleted after all its
                        // descendants.
                        stack.Push(source);

                        foreach (RecipeSource src in GetChildSubtree(source))
                        {
                            stack.Push(src);
                        }

                        while (stack.Count > 0)
                        {
                            deleted = DeleteSource(trans, stack.Pop());
                            // The first failure stops the loop and the whole transaction is rolled
                            // back.
                            if (!deleted) break;
                        }

                        if (deleted)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                deleted = false;
            }

            return deleted;
        }

        /// <summary>
        /// This method deletes the given author.
        /// </summary>
        /// <param name="authorID">The author ID</param>
        /// <returns>Whether or not the author was deleted</returns>
        public static bool DeleteAuthor(string authorID)
        {
            // Recipes that pointed at the author are cleared before the author row is removed.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipes set author_id = null where author_id = @author_id; ");
                    sb.Append("delete from recipe_authors where author_id = @author_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@author_id", authorID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method deletes the given measure.
        /// </summary>
        /// <param name="uomID">The uom ID</param>
        /// <returns>Whether or not the measure was deleted</returns>
        public static bool DeleteUom(string uomID)
        {
            // Removes only the unit row from uoms; no other table is updated here.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from uoms where uom_id = @uom_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@uom_id", uomID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method deletes the given yield uom.
        /// </summary>
        /// <param name="yieldUomID">The yield UOM ID</param>
        /// <returns>Whether or not the yield uom was deleted</returns>
        public static bool DeleteYieldUom(string yieldUomID)
        {
            // Removes only the yield unit row; recipes' yield_uom_id values are not changed here.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from yield_uoms where yield_uom_id = @yield_uom_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@yield_uom_id", yieldUomID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method deletes the given difficulty.
        /// </summary>
        /// <param name="difficultyID">The difficulty ID</param>
        /// <returns>Whether or not the difficulty was deleted</returns>
        public static bool DeleteDifficulty(string difficultyID)
        {
            // Clears difficulty_id on affected recipes before deleting the difficulty, the same
            // pattern as DeleteAuthor.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipes set difficulty_id = null where difficulty_id = @difficulty_id; ");
                    sb.Append("delete from recipe_difficulties where difficulty_id = @difficulty_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@difficulty_id", difficultyID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }
        #endregion

        #region resort items

        /// <summary>
        /// Saves a moved category's new parent, or null when it now sits at the root. Its own
        /// connection and no transaction; the sibling order is not changed.
        /// </summary>
        private static bool UpdateCategoryParent(RecipeTreeComposite composite)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_categories ");
                    sb.Append("set parent_category_id = @parent_category_id ");
                    sb.Append("where category_id = @category_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parent_category_id", composite.Parent == null ? null : composite.Parent.ID));
                        cmd.Parameters.Add(new SQLiteParameter("@category_id", composite.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// The source counterpart of UpdateCategoryParent: it writes the new parent_source_id, or
        /// null at root.
        /// </summary>
        private static bool UpdateSourceParent(RecipeTreeComposite composite)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_sources ");
                    sb.Append("set parent_source_id = @parent_source_id ");
                    sb.Append("where source_id = @source_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parent_source_id", composite.Parent == null ? null : composite.Parent.ID));
                        cmd.Parameters.Add(new SQLiteParameter("@source_id", composite.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves a recipe's new folder by writing the folder's ID into the column that matches the
        /// folder's type.
        /// </summary>
        private static bool UpdateRecipeParent(RecipeTreeComposite composite)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipes ");

                    // The column to write depends on the type of folder the recipe was dropped on.
                    // A rating folder's ID is 'CONV:' and the rating, so the rating is what follows.
                    if (composite.Parent is RecipeCategory)
                    {
                        sb.Append("set category_id = @value ");
                    }
                    else if (composite.Parent is RecipeSource)
                    {
                        sb.Append("set source_id = @value ");
                    }
                    else if (composite.Parent is RecipeRating)
                    {
                        // replace strips the prefix, so a folder ID of 'CONV:3' stores 3. For the
                        // "Other" rating folder, a null ID gives null and clears the rating.
                        sb.Append("set rating = replace(@value, 'CONV:', '') ");
                    }
                    else if (composite.Parent is RecipeDifficulty)
                    {
                        sb.Append("set difficulty_id = @value ");
                    }
                    else
                    {
                        // An unsupported folder type shows a message and returns false without
                        // writing anything.
                        DialogUtility.ShowInfo("Error reorganizing recipe, the current organization mode is not supported");
                        return false;
                    }

                    sb.Append("where recipe_id = @recipe_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        // A null parent ID, as on an "Other" folder, writes null into the chosen
                        // column.
                        cmd.Parameters.Add(new SQLiteParameter("@value", composite.Parent.ID));
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", composite.ID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Dispatches on the node's type: recipes, categories and sources each have their own
        /// update. Any other node returns false.
        /// </summary>
        public static bool UpdateComponentParent(RecipeTreeComposite composite)
        {
            if (composite is RecipeItem)
            {
                return UpdateRecipeParent(composite);
            }

            if (composite is RecipeCategory)
            {
                return UpdateCategoryParent(composite);
            }

            if (composite is RecipeSource)
            {
                return UpdateSourceParent(composite);
            }

            return false;
        }

        /// <summary>
        /// Saves the whole category tree as one unit, committing only if every node was written.
        /// </summary>
        public static bool UpdateCategoryTree(ObservableCollection<RecipeTreeComposite> categoryTree)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        if (UpdateCategoryTree(trans, categoryTree))
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                            // The rollback runs before the early return; disposing the using
                            // blocks then closes the connection.
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes each node's order and parent, then recurses into its children. Every node must be
        /// a RecipeCategory; any other type makes the cast throw, which is logged and returns
        /// false.
        /// </summary>
        private static bool UpdateCategoryTree(SQLiteTransaction trans, ObservableCollection<RecipeTreeComposite> categoryTree)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update recipe_categories ");
                sb.Append("set category_order = @category_order, ");
                sb.Append("    parent_category_id = @parent_category_id ");
                sb.Append("where category_id = @category_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    // The three parameters are created once and given new values for each node, so
                    // one prepared command serves the whole level.
                    cmd.Parameters.Add(new SQLiteParameter("@category_order"));
                    cmd.Parameters.Add(new SQLiteParameter("@parent_category_id"));
                    cmd.Parameters.Add(new SQLiteParameter("@category_id"));

                    for (int i = 0; i < categoryTree.Count; i++)
                    {
                        RecipeCategory category = (RecipeCategory)categoryTree[i];
                        cmd.Parameters["@category_id"].Value = category.ID;
                        // Order is 1-based within each sibling list: siblings [X, Y, Z] get 1, 2
                        // and 3, and each child list restarts at 1.
                        cmd.Parameters["@category_order"].Value = i + 1;
                        // The parent is rewritten from the in-memory tree, so folders dragged
                        // under a new parent are saved here as well.
                        cmd.Parameters["@parent_category_id"].Value = category.Parent == null ? null : category.Parent.ID;
                        cmd.ExecuteNonQuery();

                        // Depth-first: a node's children are saved before its next sibling, and a
                        // failure anywhere returns false up the chain.
                        if (category.Children != null && category.Children.Count > 0 && !UpdateCategoryTree(trans, category.Children))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the source tree's order and parents in one transaction, committing only if every
        /// node succeeded.
        /// </summary>
        public static bool UpdateSourceTree(ObservableCollection<RecipeTreeComposite> sourceTree)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        if (UpdateSourceTree(trans, sourceTree))
                        {
                            trans.Commit();
                        }
                        else
                        {
                            // Rolls back every order and parent already written in this call.
                            trans.Rollback();
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// The same recursive walk as UpdateCategoryTree, over recipe_sources; each node must be a
        /// RecipeSource.
        /// </summary>
        private static bool UpdateSourceTree(SQLiteTransaction trans, ObservableCollection<RecipeTreeComposite> sourceTree)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update recipe_sources ");
                sb.Append("set source_order = @source_order, ");
                sb.Append("    parent_source_id = @parent_source_id ");
                sb.Append("where source_id = @source_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@source_order"));
                    cmd.Parameters.Add(new SQLiteParameter("@parent_source_id"));
                    cmd.Parameters.Add(new SQLiteParameter("@source_id"));

                    for (int i = 0; i < sourceTree.Count; i++)
                    {
                        RecipeSource source = (RecipeSource)sourceTree[i];
                        cmd.Parameters["@source_id"].Value = source.ID;
                        // Orders restart at 1 in each sibling list, matching the order
                        // BuildRecipeTree reads back.
                        cmd.Parameters["@source_order"].Value = i + 1;
                        cmd.Parameters["@parent_source_id"].Value = source.Parent == null ? null : source.Parent.ID;
                        cmd.ExecuteNonQuery();

                        if (source.Children != null && source.Children.Count > 0 && !UpdateSourceTree(trans, source.Children))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }
        #endregion

        #region recipe maintenance integration

        /// <summary>
        /// Matches the unit name without regard to case and creates it, in the given spelling, only
        /// when no row matches. A null name makes ToLower throw to the caller.
        /// </summary>
        public static string LookupOrCreateYieldUom(SQLiteTransaction trans, string yieldUom)
        {
            string yieldUomID = (string)CommonDAO.LookupSingleValue(trans,
                    "select yield_uom_id from yield_uoms where lower(yield_uom) = ?",
                    yieldUom.ToLower());

            if (StringUtils.IsEmpty(yieldUomID))
            {
                yieldUomID = CreateYieldUom(trans, yieldUom);
            }

            return yieldUomID;
        }

        #endregion

        #region maintenance

        /// <summary>
        /// This method creates a yield_uom.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="yieldUom">The yield UOM</param>
        /// <returns>The ID of the created yield UOM</returns>
        public static string CreateYieldUom(SQLiteTransaction trans, string yieldUom)
        {
            // Returns the new ID, or null on failure; callers treat null or empty as an error.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into yield_uoms ( ");
                sb.Append("     yield_uom_id, yield_uom) ");
                sb.Append("values (");
                sb.Append("     @yield_uom_id, @yield_uom) ");

                // The ID is generated in the caller's transaction before the insert that uses it.
                string yieldUomID = CommonDAO.GetNewID(trans, "yield_uoms", "yield_uom_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@yield_uom_id", yieldUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@yield_uom", yieldUom));

                    cmd.ExecuteNonQuery();
                }

                return yieldUomID;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return null;
            }
        }

        /// <summary>
        /// This method creates a yield_uom.
        /// </summary>
        /// <param name="yieldUom">The yield UOM</param>
        /// <returns>The ID of the created yield UOM</returns>
        public static string CreateYieldUom(string yieldUom)
        {
            // Stays null if creation fails, so callers check the returned ID rather than a flag.
            string yieldUomID = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        yieldUomID = CreateYieldUom(trans, yieldUom);

                        // A non-empty ID is the only sign of success that the transactional
                        // overload gives.
                        if (StringUtils.IsNotEmpty(yieldUomID))
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return yieldUomID;
        }

        /// <summary>
        /// This method renames the passed in yield UOM.
        /// </summary>
        /// <param name="yieldUomSelectItem">The yield UOM</param>
        /// <returns>Whether or not the yield UOM was saved</returns>
        public static bool RenameYieldUom(SelectItem<string> yieldUomSelectItem)
        {
            // Label holds the new text and Value holds the ID of the row to update.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update yield_uoms ");
                    sb.Append("set yield_uom = @yield_uom ");
                    sb.Append("where yield_uom_id = @yield_uom_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@yield_uom", yieldUomSelectItem.Label));
                        cmd.Parameters.Add(new SQLiteParameter("@yield_uom_id", yieldUomSelectItem.Value));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method creates a category tree.
        /// </summary>
        /// <param name="fullCategory">The full category</param>
        /// <returns>The ID of the created category</returns>
        public static string LookupOrCreateCategoryTree(SQLiteTransaction trans, string fullCategory)
        {
            // Resolves a " > " path one level at a time, finding or creating each name under the
            // previous level, and returns the deepest level's ID. For "Desserts > Cakes", it finds
            // or creates a root "Desserts", then finds or creates "Cakes" under it.
            string categoryID = null;
            string parentCategoryID = null;

            // Splits only on the exact " > " separator that GetFullCategory produces. A string
            // without it is a single root-level name.
            string[] parts = fullCategory.Split(new string[] { " > " }, StringSplitOptions.None);

            // save each part of the tree
            foreach (string part in parts)
            {
                // Below the root, names are matched only among children of the previous level, so
                // "Cakes" under "Desserts" is kept apart from a "Cakes" elsewhere.
                if (StringUtils.IsNotEmpty(parentCategoryID))
                {
                    // get category for the parent category, if not the root category
                    categoryID = (string)CommonDAO.LookupSingleValue(trans,
                            "select category_id from recipe_categories where lower(category_name) = ? and parent_category_id = ?",
                            part.ToLower(), parentCategoryID);
                }
                else
                {
                    // get category for the root category
                    categoryID = (string)CommonDAO.LookupSingleValue(trans,
                            "select category_id from recipe_categories where lower(category_name) = ? and parent_category_id is null",
                            part.ToLower());
                }

                // if the category doesn't exist, create the category
                if (StringUtils.IsEmpty(categoryID))
                {
                    // A new category keeps the path part's original spelling even though matching
                    // ignores case.
                    RecipeCategory category = new RecipeCategory();
                    category.Text = part;

                    if (StringUtils.IsNotEmpty(parentCategoryID))
                    {
                        // A stub parent with only its ID set is enough, because CreateCategory
                        // reads only Parent.ID.
                        category.Parent = new RecipeCategory();
                        category.Parent.ID = parentCategoryID;
                    }

                    // A failure returns null, and the caller is expected to roll back; levels
                    // created before it stay in the uncommitted transaction until then.
                    if (!CreateCategory(trans, category))
                    {
                        // couldn't save the category
                        return null;
                    }

                    // The new row's ID becomes the parent for the next path part.
                    categoryID = category.ID;
                }

                // get the parent category in the next round
                parentCategoryID = categoryID;
            }

            // return the final category ID
            return categoryID;
        }

        /// <summary>
        /// This method creates a source tree.
        /// </summary>
        /// <param name="fullSource">The full source</param>
        /// <returns>The ID of the created source</returns>
        public static string LookupOrCreateSourceTree(SQLiteTransaction trans, string fullSource)
        {
            // The same level-by-level find-or-create as LookupOrCreateCategoryTree, over
            // recipe_sources, returning the deepest source's ID.
            string sourceID = null;
            string parentSourceID = null;

            // The separator must match GetFullSource's " > " for paths to round-trip.
            string[] parts = fullSource.Split(new string[] { " > " }, StringSplitOptions.None);

            // save each part of the tree
            foreach (string part in parts)
            {
                // Each level after the first is looked up only among children of the level just
                // resolved.
                if (StringUtils.IsNotEmpty(parentSourceID))
                {
                    // get source for the parent source, if not the root source
                    sourceID = (string)CommonDAO.LookupSingleValue(trans,
                            "select source_id from recipe_sources where lower(source_name) = ? and parent_source_id = ?",
                            part.ToLower(), parentSourceID);
                }
                else
                {
                    // get source for the root source
                    sourceID = (string)CommonDAO.LookupSingleValue(trans,
                            "select source_id from recipe_sources where lower(source_name) = ? and parent_source_id is null",
                            part.ToLower());
                }

                // if the source doesn't exist, create the source
                if (StringUtils.IsEmpty(sourceID))
                {
                    RecipeSource source = new RecipeSource();
                    source.Text = part;

                    if (StringUtils.IsNotEmpty(parentSourceID))
                    {
                        // The stub parent only needs its ID for CreateSource.
                        source.Parent = new RecipeSource();
                        source.Parent.ID = parentSourceID;
                    }

                    // Returning null tells AutoCreateRecipeDependencies to show an error and fail
                    // the save.
                    if (!CreateSource(trans, source))
                    {
                        // couldn't save the source
                        return null;
                    }

                    sourceID = source.ID;
                }

                // get the parent source in the next round
                parentSourceID = sourceID;
            }

            // return the final source ID
            return sourceID;
        }

        /// <summary>
        /// This method looks up or creates an author.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="author">The author</param>
        /// <returns>The ID of the author</returns>
        public static string LookupOrCreateAuthor(SQLiteTransaction trans, string author)
        {
            // Matches the author name without regard to case; "jane doe" finds "Jane Doe".
            string authorID = (string)CommonDAO.LookupSingleValue(trans,
                "select author_id from recipe_authors where lower(author_name) = ?",
                author.ToLower());

            // A new author is created only when no existing name matches, keeping one row per name
            // in any case.
            if (StringUtils.IsEmpty(authorID))
            {
                authorID = CreateAuthor(trans, author);
            }

            return authorID;
        }

        /// <summary>
        /// This method creates a author.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="author">The author</param>
        /// <returns>The ID of the created author</returns>
        public static string CreateAuthor(SQLiteTransaction trans, string author)
        {
            // Returns the new author ID, or null if the insert throws.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into recipe_authors ( ");
                sb.Append("     author_id, author_name) ");
                sb.Append("values (");
                sb.Append("     @author_id, @author_name) ");

                // The new ID comes from the same transaction as the insert.
                string authorID = CommonDAO.GetNewID(trans, "recipe_authors", "author_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@author_id", authorID));
                    cmd.Parameters.Add(new SQLiteParameter("@author_name", author));

                    cmd.ExecuteNonQuery();
                }

                return authorID;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return null;
            }

        }

        /// <summary>
        /// This method creates a author.
        /// </summary>
        /// <param name="author">The author</param>
        /// <returns>The ID of the created author</returns>
        public static string CreateAuthor(string author)
        {
            // Null unless the insert succeeded and was committed.
            string authorID = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        authorID = CreateAuthor(trans, author);

                        if (StringUtils.IsNotEmpty(authorID))
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return authorID;
        }

        /// <summary>
        /// This method renames the passed in author.
        /// </summary>
        /// <param name="authorSelectItem">The author</param>
        /// <returns>Whether or not the author was saved</returns>
        public static bool RenameAuthor(SelectItem<string> authorSelectItem)
        {
            // Label is the new name and Value is the ID of the author to rename.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_authors ");
                    sb.Append("set author_name = @author_name ");
                    sb.Append("where author_id = @author_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@author_name", authorSelectItem.Label));
                        cmd.Parameters.Add(new SQLiteParameter("@author_id", authorSelectItem.Value));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method looks up or creates a difficulty.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="difficulty">The difficulty</param>
        /// <returns>The ID of the difficulty</returns>
        public static string LookupOrCreateDifficulty(SQLiteTransaction trans, string difficulty)
        {
            // The same case-insensitive find-or-create rule as authors, over recipe_difficulties.
            string difficultyID = (string)CommonDAO.LookupSingleValue(trans,
                "select difficulty_id from recipe_difficulties where lower(difficulty_name) = ?",
                difficulty.ToLower());

            if (StringUtils.IsEmpty(difficultyID))
            {
                difficultyID = CreateDifficulty(trans, difficulty);
            }

            return difficultyID;
        }

        /// <summary>
        /// This method creates a difficulty.
        /// </summary>
        /// <param name="trans">The transaction</param>
        /// <param name="difficulty">The difficulty</param>
        /// <returns>The ID of the created difficulty</returns>
        public static string CreateDifficulty(SQLiteTransaction trans, string difficulty)
        {
            // Inserts only the ID and name; difficulty_order is not set here.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into recipe_difficulties ( ");
                sb.Append("     difficulty_id, difficulty_name) ");
                sb.Append("values (");
                sb.Append("     @difficulty_id, @difficulty_name) ");

                string difficultyID = CommonDAO.GetNewID(trans, "recipe_difficulties", "difficulty_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@difficulty_id", difficultyID));
                    cmd.Parameters.Add(new SQLiteParameter("@difficulty_name", difficulty));

                    cmd.ExecuteNonQuery();
                }

                return difficultyID;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return null;
            }

        }

        /// <summary>
        /// This method creates a difficulty.
        /// </summary>
        /// <param name="difficulty">The difficulty</param>
        /// <returns>The ID of the created difficulty</returns>
        public static string CreateDifficulty(string difficulty)
        {
            // Null unless the difficulty was created and committed.
            string difficultyID = null;

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        difficultyID = CreateDifficulty(trans, difficulty);

                        if (StringUtils.IsNotEmpty(difficultyID))
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return difficultyID;
        }

        /// <summary>
        /// This method renames the passed in difficulty.
        /// </summary>
        /// <param name="difficultySelectItem">The difficulty</param>
        /// <returns>Whether or not the difficulty was saved</returns>
        public static bool RenameDifficulty(SelectItem<string> difficultySelectItem)
        {
            // Updates only the name; the difficulty's position in the list stays the same.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update recipe_difficulties ");
                    sb.Append("set difficulty_name = @difficulty_name ");
                    sb.Append("where difficulty_id = @difficulty_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@difficulty_name", difficultySelectItem.Label));
                        cmd.Parameters.Add(new SQLiteParameter("@difficulty_id", difficultySelectItem.Value));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Stores the list's current order as 1 to n. Moving the third item to the top of [A, B, C]
        /// saves C=1, A=2, B=3. All updates commit together, and an exception leaves the
        /// transaction uncommitted.
        /// </summary>
        public static bool SaveDifficultiesOrder(ObservableCollection<SelectItem<string>> difficulties)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("update recipe_difficulties ");
                        sb.Append("set difficulty_order = @difficulty_order ");
                        sb.Append("where difficulty_id = @difficulty_id ");

                        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@difficulty_order"));
                            cmd.Parameters.Add(new SQLiteParameter("@difficulty_id"));

                            for (int i = 0; i < difficulties.Count; i++)
                            {
                                // Each item's Value is the difficulty ID; its position in the list
                                // becomes the order.
                                cmd.Parameters["@difficulty_id"].Value = difficulties[i].Value;
                                cmd.Parameters["@difficulty_order"].Value = i + 1;
                                cmd.ExecuteNonQuery();
                            }
                        }

                        trans.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// An item with no ID yet is inserted and gets a new ID; otherwise the existing range row
        /// is updated.
        /// </summary>
        public static bool SaveRange(RecipeViewMode recipeViewMode, RangeSelectItem<string> rangeSelectItem)
        {
            if (StringUtils.IsNotEmpty(rangeSelectItem.Value))
            {
                return UpdateRange(recipeViewMode, rangeSelectItem);
            }

            return InsertRange(recipeViewMode, rangeSelectItem);

        }

        /// <summary>
        /// This method updates the passed in range.
        /// </summary>
        /// <param name="rangeSelectItem">The range</param>
        /// <returns>Whether or not the range was updated</returns>
        private static bool UpdateRange(RecipeViewMode recipeViewMode, RangeSelectItem<string> rangeSelectItem)
        {
            // Updates the name and both bounds of one range in the mode's value table; the order
            // column is left alone.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update ");
                    sb.Append(recipeViewMode.ValueTableName());
                    sb.Append(" set ");
                    sb.Append(recipeViewMode.BaseColumnName());
                    sb.Append("_name = @label, ");
                    sb.Append(recipeViewMode.BaseColumnName());
                    sb.Append("_low = @range_low, ");
                    sb.Append(recipeViewMode.BaseColumnName());
                    sb.Append("_high = @range_high ");
                    sb.Append("where ");
                    sb.Append(recipeViewMode.BaseColumnName());
                    sb.Append("_id = @id");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@label", rangeSelectItem.Label));
                        // The bounds are nullable, so a missing bound is stored as null.
                        cmd.Parameters.Add(new SQLiteParameter("@range_low", rangeSelectItem.RangeLow));
                        cmd.Parameters.Add(new SQLiteParameter("@range_high", rangeSelectItem.RangeHigh));
                        cmd.Parameters.Add(new SQLiteParameter("@id", rangeSelectItem.Value));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Inserts a new range with a generated ID inside its own transaction.
        /// </summary>
        private static bool InsertRange(RecipeViewMode recipeViewMode, RangeSelectItem<string> rangeSelectItem)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("insert into ");
                        sb.Append(recipeViewMode.ValueTableName());
                        sb.Append(" (");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_id, ");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_name, ");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_low, ");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_high) ");
                        sb.Append("values (");
                        sb.Append("     @id, @label, @range_low, @range_high) ");

                        // The ID is generated for the mode's value table and its prefix_id column,
                        // in the same transaction as the insert.
                        string id = CommonDAO.GetNewID(trans, recipeViewMode.ValueTableName(), recipeViewMode.BaseColumnName() + "_id");

                        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@id", id));
                            cmd.Parameters.Add(new SQLiteParameter("@label", rangeSelectItem.Label));
                            cmd.Parameters.Add(new SQLiteParameter("@range_low", rangeSelectItem.RangeLow));
                            cmd.Parameters.Add(new SQLiteParameter("@range_high", rangeSelectItem.RangeHigh));

                            cmd.ExecuteNonQuery();

                            // The ID is written back so a later SaveRange on this item updates
                            // instead of inserting again.
                            rangeSelectItem.Value = id;
                        }

                        trans.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes each range's list position, counted from 1, into the mode's order column, which
        /// GetRangeList and BuildRecipeTree sort by.
        /// </summary>
        public static bool SaveRangesOrder(RecipeViewMode recipeViewMode, ObservableCollection<SelectItem<string>> ranges)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("update ");
                        sb.Append(recipeViewMode.ValueTableName());
                        sb.Append(" set ");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_order = @order ");
                        sb.Append("where ");
                        sb.Append(recipeViewMode.BaseColumnName());
                        sb.Append("_id = @id ");

                        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@order"));
                            cmd.Parameters.Add(new SQLiteParameter("@id"));

                            for (int i = 0; i < ranges.Count; i++)
                            {
                                // Value holds the range ID; the loop index plus one is its saved
                                // position.
                                cmd.Parameters["@id"].Value = ranges[i].Value;
                                cmd.Parameters["@order"].Value = i + 1;
                                cmd.ExecuteNonQuery();
                            }
                        }

                        trans.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// This method deletes the given range.
        /// </summary>
        /// <param name="rangeID">The range ID</param>
        /// <returns>Whether or not the range was deleted</returns>
        public static bool DeleteRange(RecipeViewMode recipeViewMode, string rangeID)
        {
            // Removes only the range row. Recipes are matched to ranges by value and store no
            // range ID, so no recipe needs updating.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from ");
                    sb.Append(recipeViewMode.ValueTableName());
                    sb.Append(" where ");
                    sb.Append(recipeViewMode.BaseColumnName());
                    sb.Append("_id = @id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@id", rangeID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }
        #endregion
    }
}
