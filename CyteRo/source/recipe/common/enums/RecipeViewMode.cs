/*
 * Lists the recipe view modes: alphabetical, by one of six recipe attributes, or None.
 */
namespace CyteRo.source.recipe.common.enums {
    public enum RecipeViewMode {
        Alphabetical,
        Category,
        Source,
        Difficulty,
        Rating,
        Price,
        PrepTime,
        None
    }
}
