/*
 * Abstract node between RecipeTreeComposite and its folder subclasses; it adds no members.
 */
namespace CyteRo.source.recipe.common.beans
{
  public abstract class RecipeFolder : RecipeTreeComposite
  {
    protected RecipeFolder()
    {
    }
  }
}
