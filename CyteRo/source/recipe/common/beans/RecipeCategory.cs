/*
 * A recipe-tree folder whose entity name is "Category"; its constructor gives it an empty
 * observable list of children.
 */
using System.Collections.ObjectModel;

namespace CyteRo.source.recipe.common.beans
{
  public class RecipeCategory : RecipeFolder
  {
    //
    // Constructor.
    public RecipeCategory()
    {
      this.Children = new ObservableCollection<RecipeTreeComposite>();
    }

    //
    // Name of corresponding entity.
    public override string EntityName
    {
      get { return "Category"; }
    }
  }
}
