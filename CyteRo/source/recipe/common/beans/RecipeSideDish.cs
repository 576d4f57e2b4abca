/*
 * Holds one side-dish link from a main recipe to either another recipe or an ingredient, with an
 * amount and a unit given both as an ID and as text. DeepCopy duplicates every field and copies
 * the amount through Quantity.Copy. Equals compares every field, including all the IDs.
 * EqualsImportingSideDish compares only the name, the amount, the unit text and the two kind
 * flags.
 */
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;

namespace CyteRo.source.recipe.common.beans
{
  public class RecipeSideDish
  {
    public string ID { get; set; }
    public string MainRecipeID { get; set; }

    public string SideRecipeID { get; set; }
    public string SideIngredientID { get; set; }

    public string Name { get; set; }
    public Quantity Amount { get; set; }
    public string UomID { get; set; }
    public string Uom { get; set; }

    //
    // Used to decide whether to insert a row into recipes or ingredients.
    public bool IsRecipe { get; set; }
    public bool IsIngredient { get; set; }

    //
    // Constructor.
    public RecipeSideDish()
    {
      // Amount starts as an empty Quantity, so a new instance can be copied or compared without
      // Amount being null.
      this.Amount = new Quantity();
    }

    public RecipeSideDish DeepCopy()
    {
      return new RecipeSideDish()
      {
        ID = this.ID,
        MainRecipeID = this.MainRecipeID,

        SideRecipeID = this.SideRecipeID,
        SideIngredientID = this.SideIngredientID,

        Name = this.Name,
        Amount = this.Amount.Copy(),
        UomID = this.UomID,
        Uom = this.Uom,

        IsRecipe = this.IsRecipe,
        IsIngredient = this.IsIngredient
      };
    }

    public bool Equals(RecipeSideDish r)
    {
      // r must be non-null, because after the reference check r.ID is read directly.
      if (this == r)
      {
        return true;
      }

      if (r.ID != this.ID)
      {
        return false;
      }
      if (r.MainRecipeID != MainRecipeID)
      {
        return false;
      }

      if (r.SideRecipeID != SideRecipeID)
      {
        return false;
      }
      if (r.SideIngredientID != SideIngredientID)
      {
        return false;
      }

      // Names and unit text are compared through StringUtils.Equals, while the IDs are compared
      // with plain string ==.
      if (!StringUtils.Equals(r.Name, Name))
      {
        return false;
      }
      if (!r.Amount.Equals(Amount))
      {
        return false;
      }

      if (r.UomID != UomID)
      {
        return false;
      }
      if (!StringUtils.Equals(r.Uom, Uom))
      {
        return false;
      }

      if (r.IsRecipe != IsRecipe)
      {
        return false;
      }
      if (r.IsIngredient != IsIngredient)
      {
        return false;
      }

      return true;
    }

    public bool EqualsImportingSideDish(RecipeSideDish r)
    {
      if (this == r)
      {
        return true;
      }

      // ID, MainRecipeID, SideRecipeID, SideIngredientID and UomID are left out, so two side
      // dishes with different database IDs still match when their content agrees.
      if (!StringUtils.Equals(r.Name, Name))
      {
        return false;
      }
      if (!r.Amount.Equals(Amount))
      {
        return false;
      }

      if (!StringUtils.Equals(r.Uom, Uom))
      {
        return false;
      }

      if (r.IsRecipe != IsRecipe)
      {
        return false;
      }
      if (r.IsIngredient != IsIngredient)
      {
        return false;
      }

      return true;
    }
  }
}
