/*
 * Reads recipes from an XML file into ImportingRecipe objects. ImportRecipes walks every recipe
 * element and fills its scalar fields, an optional base64 photo, and the ordered lists of
 * ingredients, instructions and side dishes. It reads one child value at a time through GetString
 * and GetDouble. Every lookup goes through the nmcd prefix registered in the namespace manager.
 * There is no catch here, so malformed XML, a missing element or a bad number surfaces to the
 * caller as an exception and no partial list is returned.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Collections.ObjectModel;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.import.beans;
using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.import {
  class RecipeFileImporter {

    private RecipeFileImporter() {      
    }

    #region helper methods

    /// <summary>
    /// Returns the inner text of the first matching descendant in document order at any depth,
    /// turning empty text into null. The element must be present, since InnerText is read straight
    /// from the lookup result.
    /// </summary>
    private static string GetString(XmlNode node, XmlNamespaceManager namespageManager, 
                                    string childNodeName) {
      string text = node.SelectSingleNode("descendant::nmcd:" + childNodeName, namespageManager).InnerText;     
      return (StringUtils.IsNotEmpty(text))
             ? text
             : null;
    }

    /// <summary>
    /// Same lookup as GetString. The invariant culture makes a value like "1.5" parse the same
    /// under every machine locale, and text that is not a number throws.
    /// </summary>
    private static double? GetDouble(XmlNode node, XmlNamespaceManager namespageManager, string childNodeName) {
      string text = node.SelectSingleNode("descendant::nmcd:" + childNodeName, namespageManager).InnerText;
      return (StringUtils.IsNotEmpty(text))
             ? double.Parse(text, CultureInfo.InvariantCulture)
             : (double?) null;
    }

    #endregion //helper methods

    public static ObservableCollection<ImportingRecipe> ImportRecipes(string filename) {
      ObservableCollection<ImportingRecipe> list = new ObservableCollection<ImportingRecipe>();

      XmlDocument doc = new XmlDocument();
      // With no resolver, external DTDs and entities referenced by the file are not fetched.
      doc.XmlResolver = null;
      doc.Load(filename);

      XmlNode docElem = doc.DocumentElement;
      XmlNamespaceManager namespageManager = new XmlNamespaceManager(doc.NameTable);
      // Every XPath below selects names under this prefix, so they match only elements in the
      // namespace URI registered here.
      namespageManager.AddNamespace("nmcd", "");      
      
      foreach (XmlNode recipeNode in docElem.SelectNodes("descendant::nmcd:recipe", namespageManager)) {
        
        ImportingRecipe recipe = new ImportingRecipe();
        recipe.Name = GetString(recipeNode, namespageManager, "name");
        recipe.Yield = GetDouble(recipeNode, namespageManager, "yield");
        recipe.YieldUom = GetString(recipeNode, namespageManager, "yield_uom");
        recipe.Servings = GetDouble(recipeNode, namespageManager, "servings");
        recipe.ImportFullCategory = GetString(recipeNode, namespageManager, "category");
        recipe.ImportFullSource = GetString(recipeNode, namespageManager, "source");
        // Category and Source start with the same values as the ImportFull fields, which are kept
        // separately.
        recipe.Category = recipe.ImportFullCategory;
        recipe.Source = recipe.ImportFullSource;   
        recipe.SourcePage = GetString(recipeNode, namespageManager, "source_page");
        recipe.Author = GetString(recipeNode, namespageManager, "author");
        recipe.Notes = GetString(recipeNode, namespageManager, "notes");

        string photoText = GetString(recipeNode, namespageManager, "photo");
        if (StringUtils.IsNotEmpty(photoText)) {
          // One decoded byte array feeds both the full image and the thumbnail.
          byte[] rawPhoto = Convert.FromBase64String(photoText);
          recipe.Photo = ImageUtility.CreateImage(rawPhoto);
          recipe.ThumbnailPhoto = ImageUtility.CreateImage(rawPhoto, 0, 180);
        }
        recipe.PrepTimeHours = GetDouble(recipeNode, namespageManager, "prep_time_hrs");
        recipe.PrepTimeMinutes = GetDouble(recipeNode, namespageManager, "prep_time_min");
        recipe.Difficulty = GetString(recipeNode, namespageManager, "difficulty");

        // ingredients
        XmlNodeList ingredients = recipeNode.SelectSingleNode("descendant::nmcd:ingredients", namespageManager)
                                               .SelectNodes("descendant::nmcd:ingredient", namespageManager);
        // Order numbers are 1-based and follow document order: the third ingredient element gets
        // Order 3.
        int num = 1;
        foreach (XmlNode ingNode in ingredients) {
          RecipeIngredient ingredient = new RecipeIngredient();
          ingredient.IngredientName = GetString(ingNode, namespageManager, "name");
          ingredient.Amount = new source.common.beans.Quantity(GetDouble(ingNode, namespageManager, "amount_numerator"),
                                                               GetDouble(ingNode, namespageManager, "amount_denominator"));
          ingredient.Uom = GetString(ingNode, namespageManager, "uom");
          ingredient.ScaleQty = new source.common.beans.Quantity(GetDouble(ingNode, namespageManager, "scale_qty_numerator"),
                                                                 GetDouble(ingNode, namespageManager, "scale_qty_denominator"));
          ingredient.ScaleUom = GetString(ingNode, namespageManager, "scale_uom");
          ingredient.Preparation = GetString(ingNode, namespageManager, "preparation"); 
          ingredient.Order = num++;  
          recipe.Ingredients.Add(ingredient);
        }

        // instructions
        num = 1;
        foreach (XmlNode instNode in recipeNode.SelectSingleNode("descendant::nmcd:instructions", namespageManager)
                                               .SelectNodes("descendant::nmcd:instruction", namespageManager)) {
          RecipeInstruction instruction = new RecipeInstruction();
          instruction.Text = GetString(instNode, namespageManager, "text");
          instruction.Order = num++;
          recipe.Instructions.Add(instruction);
        }

        // side dishes
        foreach (XmlNode sideNode in recipeNode.SelectSingleNode("descendant::nmcd:sideDishes", namespageManager)
                                               .SelectNodes("descendant::nmcd:sideDish", namespageManager)) {

          RecipeSideDish sideDish = new RecipeSideDish();
          // Only the text "1" sets a flag; "0" or an empty element leaves it false.
          sideDish.IsRecipe = StringUtils.Equals(GetString(sideNode, namespageManager, "is_recipe"), "1");
          sideDish.IsIngredient = StringUtils.Equals(GetString(sideNode, namespageManager, "is_ingredient"), "1");
          sideDish.Name = GetString(sideNode, namespageManager, "name");
          sideDish.Amount = new source.common.beans.Quantity(GetDouble(sideNode, namespageManager, "amount_numerator"),
                                                             GetDouble(sideNode, namespageManager, "amount_denominator"));
          sideDish.Uom = GetString(sideNode, namespageManager, "uom");  
          recipe.SideDishes.Add(sideDish);
        }

        // Every imported recipe starts out selected.
        recipe.Selected = true;
        list.Add(recipe);
      }

      return list;
    }
  }
}
