/*
 * Asks the user for a file name, then writes one recipe as XML. The file holds the recipe's
 * fields, its category and source as full text, an optional JPEG photo as base64, and lists of
 * ingredients, instructions and side dishes, with each quantity split into numerator and
 * denominator elements. Cancelling the dialog writes nothing. A failure while writing is passed to
 * LogUtility.ProcessError and not rethrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;

namespace CyteRo.source.recipe.export {
  /// <summary>
  /// Writes a recipe to an exchange file in the layout RecipeFileImporter reads, so an exported
  /// file imports back. Static-only, like the importer.
  /// </summary>
  class RecipeFileExporter {

    /// <summary>
    /// Private so no instance is made.
    /// </summary>
    private RecipeFileExporter() {
    }

    /// <summary>
    /// Numbers are written in the invariant culture, as the importer parses them. Every element the
    /// importer looks up is written, empty when the value is missing, and the recipe's own name
    /// comes before the ingredient and side dish names the importer would otherwise find first.
    /// </summary>
    public static void ExportRecipe(Recipe recipe) {
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.Title = "Export Recipe";
      dlg.Filter = "Recipe Files|*.xml";
      // Characters not allowed in file names are dropped from the recipe name, so "Mac/Cheese?"
      // suggests "MacCheese.xml".
      dlg.FileName = String.Concat(recipe.Name.Split(Path.GetInvalidFileNameChars())) + ".xml";
      if (dlg.ShowDialog() != DialogResult.OK) {
        return;
      }

      try {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        // The using block disposes the writer, which flushes and closes the file it created, also
        // when an exception is thrown inside.
        using (XmlWriter writer = XmlWriter.Create(dlg.FileName, settings)) {
          // A single recipe still goes inside a recipes root element, so the file has the same
          // outer shape however many recipes it holds.
          writer.WriteStartElement("recipes");
          writer.WriteStartElement("recipe");
          writer.WriteElementString("name", recipe.Name);
          writer.WriteElementString("yield", Convert.ToString(recipe.Yield, CultureInfo.InvariantCulture));
          writer.WriteElementString("yield_uom", recipe.YieldUom);
          writer.WriteElementString("servings", Convert.ToString(recipe.Servings, CultureInfo.InvariantCulture));
          // Category and source are written as text from RecipeDAO rather than as IDs from this
          // database.
          writer.WriteElementString("category", RecipeDAO.GetFullCategory(recipe.CategoryID));
          writer.WriteElementString("source", RecipeDAO.GetFullSource(recipe.SourceID));
          writer.WriteElementString("source_page", recipe.SourcePage);
          writer.WriteElementString("author", recipe.Author);
          writer.WriteElementString("notes", recipe.Notes);
          // Encoded as JPEG and then as base64 so the image fits in a text element; a recipe with
          // no photo gives an empty element.
          writer.WriteElementString("photo", recipe.Photo != null ? Convert.ToBase64String(ImageUtility.EncodeImage(recipe.Photo, ".jpg")) : "");
          writer.WriteElementString("prep_time_hrs", Convert.ToString(recipe.PrepTimeHours, CultureInfo.InvariantCulture));
          writer.WriteElementString("prep_time_min", Convert.ToString(recipe.PrepTimeMinutes, CultureInfo.InvariantCulture));
          writer.WriteElementString("difficulty", recipe.Difficulty);

          writer.WriteStartElement("ingredients");
          foreach (RecipeIngredient ingredient in recipe.Ingredients) {
            writer.WriteStartElement("ingredient");
            writer.WriteElementString("name", ingredient.IngredientName);
            WriteQuantity(writer, "amount", ingredient.Amount);
            writer.WriteElementString("uom", ingredient.Uom);
            WriteQuantity(writer, "scale_qty", ingredient.ScaleQty);
            writer.WriteElementString("scale_uom", ingredient.ScaleUom);
            writer.WriteElementString("preparation", ingredient.Preparation);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();

          writer.WriteStartElement("instructions");
          foreach (RecipeInstruction instruction in recipe.Instructions) {
            writer.WriteStartElement("instruction");
            writer.WriteElementString("text", instruction.Text);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();

          writer.WriteStartElement("sideDishes");
          foreach (RecipeSideDish sideDish in recipe.SideDishes) {
            writer.WriteStartElement("sideDish");
            // Flags are written as "1" or "0".
            writer.WriteElementString("is_recipe", sideDish.IsRecipe ? "1" : "0");
            writer.WriteElementString("is_ingredient", sideDish.IsIngredient ? "1" : "0");
            writer.WriteElementString("name", sideDish.Name);
            WriteQuantity(writer, "amount", sideDish.Amount);
            writer.WriteElementString("uom", sideDish.Uom);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();

          // The last two end calls close recipe and then recipes.
          writer.WriteEndElement();
          writer.WriteEndElement();
        }
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
      }
    }

    /// <summary>
    /// Writes prefix_numerator and prefix_denominator; a plain value has an empty denominator.
    /// </summary>
    private static void WriteQuantity(XmlWriter writer, string prefix, Quantity quantity) {
      // Converted in the invariant culture, so 1.5 is written "1.5" whatever the user's locale,
      // where some cultures would write "1,5".
      writer.WriteElementString(prefix + "_numerator", Convert.ToString(quantity.NumeratorOrValue, CultureInfo.InvariantCulture));
      writer.WriteElementString(prefix + "_denominator", Convert.ToString(quantity.Denominator, CultureInfo.InvariantCulture));
    }
  }
}
