/*
 * Prints a shopping list for up to two stores through a WPF PrintDialog, either grouped under
 * department headings or as one flat list. The public methods show the dialog once and keep it in
 * the dialog field. They then build and print one FlowDocument per store that passes its check, so
 * both stores go to the chosen printer as separate jobs. Each document opens with a title and a
 * bordered box of recipe names. It lists entries that still need buying, optionally with their
 * sources, and is sized to the printable area with columns a third of its width.
 */
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.beans;

using System.Drawing;
using System.Data.SQLite;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Windows.Media;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyteRo.source.shopping.shoppinglist.printing {
	class ShoppingListPrinter {
		/// <summary>
		/// Set by each public print method before the private ones run; FinishPrint reads the
		/// printable size from it and prints through it, so the private methods rely on a public
		/// one having been called first.
		/// </summary>
		private System.Windows.Controls.PrintDialog dialog;
		
		private System.Windows.Documents.FlowDocument StartDocument(ObservableCollection<ShoppingListRecipe> recipes, ShoppingListStore store) {
			System.Windows.Documents.FlowDocument doc = new System.Windows.Documents.FlowDocument();
			doc.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
			doc.FontSize = 12;
	
			StringBuilder header = new StringBuilder();
			header.Append("Shopping List");
			// The store name is added to the title only when it is non-empty, giving for example
			// "Shopping List - Market".
			if( StringUtils.IsNotEmpty(store.Name) ) {
				header.Append(" - ");
				header.Append(store.Name);
			}
			Paragraph headerParagraph = new Paragraph(new Underline(new Run(header.ToString())));
			headerParagraph.FontSize = 20;
			headerParagraph.Margin = new Thickness(0, 0, 0, 20);
			doc.Blocks.Add(headerParagraph);
			
			// The figure floats at the top right of the content, one column wide, beside the list;
			// each recipe name becomes an indented block inside it. A null recipes collection
			// leaves the box with only its "Recipes" heading.
			Figure figure = new Figure(new Paragraph(new Run("Recipes")));
			figure.HorizontalAnchor = System.Windows.FigureHorizontalAnchor.ContentRight;
			figure.VerticalAnchor = System.Windows.FigureVerticalAnchor.ContentTop;
			figure.BorderBrush = new SolidColorBrush(CommonUtility.TranslateColor(System.Drawing.KnownColor.Black));
			figure.BorderThickness = new Thickness(1);
			figure.Width = new FigureLength(1, System.Windows.FigureUnitType.Column);
			headerParagraph.Inlines.Add(figure);
			
			if( recipes != null ) {
				foreach(ShoppingListRecipe recipe in recipes) {
					Paragraph recipeParagraph = new Paragraph(new Run(recipe.Name));
					recipeParagraph.FontSize = 11;
					recipeParagraph.Margin = new Thickness(20, 5, 0, 0);
					figure.Blocks.Add(recipeParagraph);
				}
			}
			
			return doc;
		}
		
		public void PrintByDepartment(ObservableCollection<ShoppingListRecipe> recipes, ShoppingListStore store1, ShoppingListStore store2, bool showSources) {
			this.dialog = new System.Windows.Controls.PrintDialog();
			
			bool? result = dialog.ShowDialog();
			// ShowDialog returns false or null when the user cancels; anything but true ends the
			// call before any document is built.
			if( result != true ) {
				return;
			}

			// A store with no entries produces no print job.
			if( store1.Entries.Count > 0 ) {
				PrintByDepartment(recipes, store1, showSources);
			}
			if( store2.Entries.Count > 0 ) {
				PrintByDepartment(recipes, store2, showSources);
			}
		}
		
		private void PrintByDepartment(ObservableCollection<ShoppingListRecipe> recipes, ShoppingListStore store, bool showSources) {
			System.Windows.Documents.FlowDocument doc = StartDocument(recipes, store);
			foreach(ShoppingListDepartment dept in store.EntriesByDept) {
				// Departments with nothing left to buy get no heading, and their entries are
				// skipped as well.
				if( dept.HasEntriesToPurchase ) {
					Paragraph categoryParagraph = new Paragraph(new Underline(new Run(dept.DepartmentName)));
					categoryParagraph.Margin = new Thickness(0, 10, 0, 0);
					doc.Blocks.Add(categoryParagraph);
					
					// Entries are indented 10 under their department heading.
					AddEntries(dept.Entries, doc, 10, showSources);
				}
			}
			
			FinishPrint(doc, "CyteRo Shopping List - " + store.Name);
		}
		
		/// <summary>
		/// Store 1 is checked on department count; store 2, as in the department print, prints
		/// only when it has entries.
		/// </summary>
		public void PrintLoose(ObservableCollection<ShoppingListRecipe> recipes, ShoppingListStore store1, ShoppingListStore store2, bool showSources) {
			this.dialog = new System.Windows.Controls.PrintDialog();
			
			bool? result = dialog.ShowDialog();
			if( result != true ) {
				return;
			}
			
			if( store1.EntriesByDept.Count > 0 ) {
				PrintLoose(recipes, store1, showSources);
			}
			if( store2.Entries.Count > 0 ) {
				PrintLoose(recipes, store2, showSources);
			}
		}
		
		private void PrintLoose(ObservableCollection<ShoppingListRecipe> recipes, ShoppingListStore store, bool showSources) {
			System.Windows.Documents.FlowDocument doc = StartDocument(recipes, store);
			// The loose list has no department headings and no indent.
			AddEntries(store.Entries, doc, 0, showSources);
			
			FinishPrint(doc, "CyteRo Shopping List - " + store.Name);
		}

		/// <summary>
		/// Entries that do not need buying are skipped. Source lines sit 20 further in than their
		/// entry: with the department print's margin of 10, entries start at 10 and sources at 30.
		/// </summary>
		private void AddEntries(Collection<ShoppingListEntry> entries, System.Windows.Documents.FlowDocument doc, int leftMargin, bool showSources) {
			foreach(ShoppingListEntry entry in entries) {
				if( entry.NeedsPurchased ) {
					Paragraph entryParagraph = new Paragraph(new Run(entry.EntryText));
					entryParagraph.Margin = new Thickness(leftMargin, 10, 0, 0);
					doc.Blocks.Add(entryParagraph);
					
					if( showSources ) {
						foreach(CyteRo.source.shopping.shoppinglist.interfaces.ShoppingListEntrySource source in entry.SourceList) {
							Paragraph sourceParagraph = new Paragraph(new Run(source.EntrySourceText));
							sourceParagraph.Margin = new Thickness(leftMargin + 20, 5, 0, 0);
							doc.Blocks.Add(sourceParagraph);
						}
					}
				}
			}
		}
		
		private void FinishPrint(System.Windows.Documents.FlowDocument doc, string printJobName) {
			PrintQueue printQueue = dialog.PrintQueue;

			// The page takes the printable area chosen in the dialog, so layout follows the
			// selected printer and paper.
			doc.PageHeight = dialog.PrintableAreaHeight;
			doc.PageWidth = dialog.PrintableAreaWidth;
			doc.PagePadding = new Thickness(20);

			// Column width is a third of the printable width with no gap; the 20-unit padding on
			// each side narrows the space the columns must fit into.
			doc.ColumnWidth = dialog.PrintableAreaWidth / 3;
			doc.ColumnGap = 0;

			// The cast exposes the document's paginator for printing; printJobName is the name the
			// job carries in the print queue.
			dialog.PrintDocument(((IDocumentPaginatorSource) doc).DocumentPaginator, printJobName);
		}
	}
}
