/*
 * Prints a day-by-day meal plan. PrintAsList shows a print dialog, builds a FlowDocument with a
 * title and a two-column table holding one row per date, and hands it to FinishPrint. The
 * PrintDialog is kept in a field because FinishPrint reads its printable area and prints through
 * it, so FinishPrint can run only after PrintAsList has set it.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.beans;
using System.Printing;
using System.Windows;
using CyteRo.source.common.utility;

namespace CyteRo.source.mealplan.shoppinglist.printing {
  class MealPlanPrinter {

    private PrintDialog dialog;
    /// <summary>
    /// Produces dates such as "Monday Jan 5" in the title and the first column, using the current
    /// culture's day and month names.
    /// </summary>
    private string dateFormat = "dddd MMM d";

    private FlowDocument StartDocument(DateTime startDate, DateTime endDate) {

      FlowDocument doc = new FlowDocument();
      doc.FontFamily = new FontFamily("Century Gothic");
      doc.FontSize = 12;

      StringBuilder title = new StringBuilder();
      title.Append("Meal Plan for ");
      title.Append(startDate.ToString(dateFormat));
      title.Append(" to ");
      title.Append(endDate.ToString(dateFormat));

      Paragraph titlePara = new Paragraph(new Underline(new Run(title.ToString())));
      titlePara.FontSize = 20;
      titlePara.Margin = new Thickness(0, 0, 0, 20);
      doc.Blocks.Add(titlePara);

      return doc;
    }

    public void PrintAsList(DateTime startDate, DateTime endDate) {

      // create dialog
      dialog = new PrintDialog();

      // show print dialog
      bool? showDialog = dialog.ShowDialog();
      // A cancelled or closed dialog prints nothing.
      if (showDialog == null || showDialog == false) {
        return;
      }

      // create flow document
      FlowDocument doc = StartDocument(startDate, endDate);

      // create table to hold results
      Table table = new Table();
      doc.Blocks.Add(table);

      // create table columns
      TableColumn col1 = new TableColumn();
      col1.Width = new GridLength(160);
      table.Columns.Add(col1);
      TableColumn col2 = new TableColumn();
      table.Columns.Add(col2);

      // create row group
      TableRowGroup rowGroup = new TableRowGroup();
      table.RowGroups.Add(rowGroup);

      // get all planned meals for this date
      DateTime mealPlanDate = startDate.Date;
      // The do-while always emits the start date's row, even when endDate is earlier. mealPlanDate
      // stays at midnight, so the end day is included whenever endDate falls on it, at any time:
      // Mon 09:00 to Wed 00:00 gives Mon, Tue and Wed.
      do {

        TableRow row = new TableRow();
        rowGroup.Rows.Add(row);

        TableCell dateCell = new TableCell(
          new Paragraph(new Run(mealPlanDate.ToString(dateFormat))) { LineHeight = 60 });
        row.Cells.Add(dateCell);

        TableCell mealCell = new TableCell();
        row.Cells.Add(mealCell);

        // Runs one query per printed day, each for a single-day range.
        foreach (PlannedMeal plannedMeal in MealPlanDAO.GetPlannedMeals(mealPlanDate, mealPlanDate)) {

          Paragraph mealParagraph = new Paragraph(new Run(plannedMeal.CalendarText));
          mealCell.Blocks.Add(mealParagraph);
        }

        mealPlanDate = mealPlanDate.AddDays(1);

      } while (mealPlanDate <= endDate);

      FinishPrint(doc, "CyteRo Meal Plan");
    }

    private void FinishPrint(FlowDocument doc, string printJobName) {

      PrintQueue printQueue = dialog.PrintQueue;

      doc.PageHeight = dialog.PrintableAreaHeight;
      doc.PageWidth = dialog.PrintableAreaWidth;
      doc.PagePadding = new Thickness(20);
      // A column width equal to the page width keeps the text in a single column.
      doc.ColumnWidth = dialog.PrintableAreaWidth;
      doc.ColumnGap = 0;

      dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, printJobName);

    }

  }
}
