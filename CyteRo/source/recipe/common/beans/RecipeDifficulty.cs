/*
 * A recipe-tree folder whose entity name is "Difficulty"; its constructor gives it an empty
 * observable list of children.
 */
using System.Collections.ObjectModel;

namespace CyteRo.source.recipe.common.beans
{
  public class RecipeDifficulty : RecipeFolder
  {
    //
    // Constructor.
    public RecipeDifficulty()
    {
      this.Children = new ObservableCollection<RecipeTreeComposite>();
    }

    //
    // Name of corresponding entity.
    public override string EntityName
    {
      get { return "Difficulty"; }
    }
  }
}
