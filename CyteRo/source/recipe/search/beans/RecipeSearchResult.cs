using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.search.beans
{
    /// <summary>
    /// One recipe found by the home page search; only the recipe's ID and name are filled.
    /// </summary>
    public class RecipeSearchResult
    {
        public Recipe Recipe { get; set; }
    }
}
