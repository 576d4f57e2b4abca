/*
 * Prints one recipe by laying it out as a WPF FlowDocument and sending it to the printer the user
 * picks. Print first builds the blocks in order: the name with an optional star rating, then up to
 * three summary lines, notes, ingredients and instructions. A summary line is added only when at
 * least one of its parts has a value, and empty bordered paragraphs act as horizontal rules. If
 * the print dialog is confirmed, the page size and padding are set from the printer's
 * capabilities, and the document is written asynchronously through an XPS writer.
 */
namespace CyteRo.source.recipe.printing
{
    using System.Drawing;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Xps;
    using StarRating;
    using CyteRo.source.recipe.common.beans;
    using CyteRo.source.recipe.common.dao;
    using CyteRo.source.common.utility;
    using System;

    class RecipePrinter
    {
        public void Print(Recipe recipe)
        {
            FlowDocument recipeDocument = new FlowDocument();
            recipeDocument.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
            recipeDocument.FontSize = 12;

            Paragraph nameParagraph = new Paragraph(new Underline(new Run(recipe.Name)));
            nameParagraph.FontSize = 20;
            nameParagraph.Margin = new Thickness(0, 0, 0, 10);

            // The rating is nullable. When it is present, a StarRatingControl is placed inline on
            // the same line as the name, indented 40 units from it.
            if (recipe.Rating != null)
            {
                StarRating.StarRatingControl starControl = new StarRating.StarRatingControl();
                starControl.Width = 80;
                starControl.Margin = new Thickness(40, 0, 0, 0);
                starControl.RatingValue = recipe.Rating.Value;
                nameParagraph.Inlines.Add(starControl);
            }

            recipeDocument.Blocks.Add(nameParagraph);

            Paragraph servYieldParagraph = new Paragraph();
            servYieldParagraph.Margin = new Thickness(30, 0, 0, 10);
            if (recipe.Servings != null)
            {
                servYieldParagraph.Inlines.Add(new Run("Serves " + recipe.Servings));
            }
            if (recipe.Yield != null)
            {
                // The five-space gap separates the two parts only when both are present, so a
                // recipe that has only a yield starts its line with "Yield:".
                if (recipe.Servings != null)
                {
                    servYieldParagraph.Inlines.Add("     ");
                }
                servYieldParagraph.Inlines.Add(new Run("Yield: " + recipe.Yield + " " + recipe.YieldUom));
            }
            // Nothing is added for an empty line, so recipes without servings or yield get no
            // blank indented gap.
            if (servYieldParagraph.Inlines.Count > 0)
            {
                recipeDocument.Blocks.Add(servYieldParagraph);
            }

            Paragraph prepDifficultyParagraph = new Paragraph();
            prepDifficultyParagraph.Margin = new Thickness(30, 0, 0, 10);
            if (recipe.PrepTimeHours != null || recipe.PrepTimeMinutes != null)
            {
                prepDifficultyParagraph.Inlines.Add(new Run("Prep Time: " + recipe.PrepTimeDisplay));
            }
            if (StringUtils.IsNotEmpty(recipe.DifficultyID))
            {
                // Prep time counts as present when either hours or minutes is set. That is the
                // same test used above, so the gap appears only between two real parts.
                if (recipe.PrepTimeHours != null || recipe.PrepTimeMinutes != null)
                {
                    prepDifficultyParagraph.Inlines.Add("     ");
                }
                prepDifficultyParagraph.Inlines.Add(new Run("Difficulty: " + recipe.Difficulty));
            }
            if (prepDifficultyParagraph.Inlines.Count > 0)
            {
                recipeDocument.Blocks.Add(prepDifficultyParagraph);
            }

            Paragraph sourceParagraph = new Paragraph();
            sourceParagraph.Margin = new Thickness(30, 0, 0, 10);
            if (StringUtils.IsNotEmpty(recipe.SourceID))
            {
                sourceParagraph.Inlines.Add(new Run("From " + RecipeDAO.GetFullSource(recipe.SourceID)));
            }
            // The author is wrapped in parentheses only after a source, giving "From X (Author)".
            // Without a source the author stands alone.
            if (StringUtils.IsNotEmpty(recipe.AuthorID))
            {
                if (StringUtils.IsNotEmpty(recipe.SourceID))
                {
                    sourceParagraph.Inlines.Add(new Run(" ("));
                }
                sourceParagraph.Inlines.Add(new Run(recipe.Author));
                if (StringUtils.IsNotEmpty(recipe.SourceID))
                {
                    sourceParagraph.Inlines.Add(new Run(")"));
                }
            }
            if (StringUtils.IsNotEmpty(recipe.CategoryID))
            {
                // Category gets a leading gap when either the source or the author was written
                // before it on this line.
                if (StringUtils.IsNotEmpty(recipe.SourceID) ||
                    StringUtils.IsNotEmpty(recipe.AuthorID))
                {
                    sourceParagraph.Inlines.Add("     ");
                }
                sourceParagraph.Inlines.Add(new Run("Category: " + RecipeDAO.GetFullCategory(recipe.CategoryID)));
            }
            if (sourceParagraph.Inlines.Count > 0)
            {
                recipeDocument.Blocks.Add(sourceParagraph);
            }

            if (StringUtils.IsNotEmpty(recipe.Notes))
            {
                // This empty paragraph has only a bottom border, so it draws a rule above the
                // notes.
                Paragraph notesTopOverLine = new Paragraph();
                notesTopOverLine.BorderBrush = new SolidColorBrush(CommonUtility.TranslateColor(KnownColor.Black));
                notesTopOverLine.BorderThickness = new Thickness(0, 0, 0, 1);
                recipeDocument.Blocks.Add(notesTopOverLine);

                Paragraph notesParagraph = new Paragraph(new Run(recipe.Notes));
                notesParagraph.Margin = new Thickness(30, 5, 30, 5);
                recipeDocument.Blocks.Add(notesParagraph);
            }

            // An empty paragraph with a top border draws a rule above the ingredient list.
            Paragraph topOverLine = new Paragraph();
            topOverLine.BorderBrush = new SolidColorBrush(CommonUtility.TranslateColor(KnownColor.Black));
            topOverLine.BorderThickness = new Thickness(0, 1, 0, 0);
            recipeDocument.Blocks.Add(topOverLine);
            foreach (RecipeIngredient ingredient in recipe.Ingredients)
            {
                Paragraph ingredientParagraph = new Paragraph(new Run(ingredient.DisplayText));
                ingredientParagraph.Margin = new Thickness(10, 10, 0, 0);
                recipeDocument.Blocks.Add(ingredientParagraph);
            }

            // This empty paragraph's bottom border closes the ingredient list, putting a rule
            // between ingredients and instructions.
            Paragraph bottomOverLine = new Paragraph();
            bottomOverLine.BorderBrush = new SolidColorBrush(CommonUtility.TranslateColor(KnownColor.Black));
            bottomOverLine.BorderThickness = new Thickness(0, 0, 0, 1);
            recipeDocument.Blocks.Add(bottomOverLine);
            foreach (RecipeInstruction instruction in recipe.Instructions)
            {
                Paragraph instructionParagraph = new Paragraph(new Run(instruction.Text));
                // Instructions get a top margin of 30 against 10 for ingredients, which spaces the
                // steps further apart.
                instructionParagraph.Margin = new Thickness(10, 30, 0, 0);
                recipeDocument.Blocks.Add(instructionParagraph);
            }

            PrintDialog printDialog = new PrintDialog();
            // ShowDialog returns a nullable bool, so the comparison with true treats cancel and a
            // closed dialog alike. In either case nothing is printed.
            if (printDialog.ShowDialog() == true)
            {
                System.Printing.PrintQueue printQueue = printDialog.PrintQueue;
                System.Printing.PrintTicket printTicket = new System.Printing.PrintTicket();
                printTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                printTicket.CopyCount = 1;
                // Capabilities are queried for a portrait ticket, so the oriented media sizes and
                // the imageable area below match that orientation.
                System.Printing.PrintCapabilities capabilities = printQueue.GetPrintCapabilities(printTicket);

                // The fixed numbers are fallbacks used only when the printer reports no oriented
                // media width or height.
                System.Windows.Size pageSize = new System.Windows.Size(capabilities.OrientedPageMediaWidth ?? 816, capabilities.OrientedPageMediaHeight ?? 1056);

                XpsDocumentWriter xpsDocumentWriter = System.Printing.PrintQueue.CreateXpsDocumentWriter(printQueue);
                var paginatorSource = ((IDocumentPaginatorSource)recipeDocument);
                var paginator = paginatorSource.DocumentPaginator;
                paginator.PageSize = pageSize;

                // ComputePageMargin is a non-public FlowDocument method, called through
                // reflection. It yields the margin the document would use by itself.
                Thickness pageMargin = (Thickness)typeof(FlowDocument).InvokeMember
                  ("ComputePageMargin",
                  BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic,
                  null,
                  recipeDocument,
                  null);

                // Each side takes the larger of the document margin and the printer's unprintable
                // border. Example: width 816, imageable origin 18 and extent 780 leave 816 − 798 =
                // 18 on the right, so the right padding is max(18, pageMargin.Right).
                recipeDocument.PagePadding = new Thickness(
                            Math.Max(capabilities.PageImageableArea.OriginWidth, pageMargin.Left),
                            Math.Max(capabilities.PageImageableArea.OriginHeight, pageMargin.Top),
                            Math.Max(pageSize.Width - (capabilities.PageImageableArea.OriginWidth + capabilities.PageImageableArea.ExtentWidth),
                                    pageMargin.Right),
                            Math.Max(pageSize.Height - (capabilities.PageImageableArea.OriginHeight + capabilities.PageImageableArea.ExtentHeight),
                                    pageMargin.Bottom));

                // An infinite column width keeps the FlowDocument from splitting a page into
                // several columns.
                recipeDocument.ColumnWidth = double.PositiveInfinity;
                // The job description, shown in the print queue, ends with the recipe name.
                printQueue.CurrentJobSettings.Description = "CyteRo Recipe - " + recipe.Name;
                // WriteAsync returns before printing completes, so Print returns while the job may
                // still be in progress.
                xpsDocumentWriter.WriteAsync(paginator, printTicket);
            }
        }
    }
}
