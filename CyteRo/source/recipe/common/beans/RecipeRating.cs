/*
 * A recipe-tree folder whose entity name is "Rating", with an empty observable child list and an
 * optional integer RatingValue.
 */
using System.Collections.ObjectModel;

namespace CyteRo.source.recipe.common.beans
{
  public class RecipeRating : RecipeFolder
  {
    public int? RatingValue { get; set; }

    //
    // Constructor.
    public RecipeRating()
    {
      this.Children = new ObservableCollection<RecipeTreeComposite>();
    }

    //
    // Name of corresponding entity.
    public override string EntityName
    {
      get { return "Rating"; }
    }
  }
}
