/*
 * Shows one recipe loaded by ID and lets the user mark off ingredients, highlight an instruction,
 * print, scale quantities, and copy an HTML version to the clipboard. Scaling multiplies
 * ingredient amounts, yield and servings in place on the Recipe object and keeps the running
 * product in ScaledFactor. UnscaleRecipe divides back by that product, and it runs before opening
 * the edit page and whenever this page is navigated away from or closed. When the user returns
 * from the edit page, the recipe is reloaded through RecipeDAO. The page is its own DataContext,
 * so the property setters' PropertyChanged events refresh the XAML bindings.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.ComponentModel;
using CyteRo.source.common.interfaces;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.printing;
using CyteRo.source.common.utility;
using System.Diagnostics;
using CyteRo.source.common.beans;

namespace CyteRo.ui.recipe {
	public partial class RecipeViewPage : PageFunction <string>, INotifyPropertyChanged, IHandlesNavigating, IHandlesNavigated, IHandlesClosing {
		private Recipe _recipe;
		private Quantity _otherScale;
		/// <summary>
		/// Product of every scale applied since the last unscale; a value equal to Quantity(1)
		/// means the original quantities are shown.
		/// </summary>
		private Quantity _scaledFactor;

	    public RecipeViewPage(string recipeID) {
	    	Recipe = RecipeDAO.GetRecipe(recipeID);
			Initialize();
		}
		
		/// <summary>
		/// DataContext is set before InitializeComponent, so the bindings created there resolve
		/// against this page. OtherScale starts empty and ScaledFactor starts at 1, which is the
		/// unscaled state.
		/// </summary>
		private void Initialize() {
        	DataContext = this;
			InitializeComponent();
			OtherScale = new Quantity();
			ScaledFactor = new Quantity(1);
	    }

		public event PropertyChangedEventHandler PropertyChanged;
		
		private void NotifyPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
		}
		
		public Recipe Recipe {
            get { return _recipe; }
            set { 
				// PropertyChanged is raised only when the value differs, so assigning the same
				// value does not refresh bindings.
				if(_recipe != value) {
					_recipe = value;
					NotifyPropertyChanged("Recipe");
				}
			}
		}
		
		public Quantity OtherScale {
            get { return _otherScale; }
            set { 
				if(_otherScale != value) {
					_otherScale = value;
					NotifyPropertyChanged("OtherScale");
				}
			}
		}
		
		public Quantity ScaledFactor {
            get { return _scaledFactor; }
            set { 
				if(_scaledFactor != value) {
					_scaledFactor = value;
					NotifyPropertyChanged("ScaledFactor");
				}
			}
		}

		private void EditRecipeButton_Click(object sender, RoutedEventArgs e) {
			// Unscaling first hands the edit page the original amounts rather than the scaled ones
			// shown here.
			if(IsScaled) {
				UnscaleRecipe();
			}
			
			RecipeEditPage page = new RecipeEditPage(Recipe);
			NavigationService.Navigate(page);
		}

		private void BackButton_Click(object sender, RoutedEventArgs e) {
			NavigationService.GoBack();
		}

		public void Navigated(object sender, NavigationEventArgs e, object fromPage) {
			// Reloads the recipe after editing so changes made on the edit page appear; the Recipe
			// setter raises PropertyChanged for the bindings.
			if(fromPage is RecipeEditPage && Recipe != null) {
				Recipe = RecipeDAO.GetRecipe(Recipe.ID);
			}
		}

		public void Navigating(object sender, NavigatingCancelEventArgs e) {
			Leaving(sender, e);
		}

		public void Closing(object sender, CancelEventArgs e) {
			Leaving(sender, e);
		}
		
		/// <summary>
		/// Shared by in-app navigation and window closing so the Recipe object is not left holding
		/// scaled amounts; neither path cancels the event.
		/// </summary>
		private void Leaving(object sender, CancelEventArgs e) {
			if(IsScaled) {
				UnscaleRecipe();
			}
		}

		private void Ingredient_MouseUp(object sender, MouseButtonEventArgs e) {
			// Looks up the data item behind the clicked element; a null result, such as a click
			// outside any item, is ignored.
			RecipeIngredient recipeIngredient = (RecipeIngredient)CommonUtility.GetItemFromContainer((DependencyObject)e.Source);
        	if(recipeIngredient != null) {
				recipeIngredient.MarkedOff = !recipeIngredient.MarkedOff;
			}
   		}
   		
		private void Instruction_MouseUp(object sender, MouseButtonEventArgs e) {
			RecipeInstruction recipeInstruction = (RecipeInstruction)CommonUtility.GetItemFromContainer((DependencyObject)e.Source);
			
			// Toggles the clicked instruction and clears all others, so at most one stays
			// highlighted; a null lookup clears every instruction.
			foreach(RecipeInstruction instruction in Recipe.Instructions) {
				if(instruction == recipeInstruction) {
					instruction.Highlighted = !instruction.Highlighted;
				} else {
					instruction.Highlighted = false;
			}	}
    	}
		
   		private void PagePrint_Executed(object sender, ExecutedRoutedEventArgs e) {
			RecipePrinter printer = new RecipePrinter();
			printer.Print(Recipe);
   		}

		private void scaleRecipeButton_Click(object sender, RoutedEventArgs e) {
			OtherScale = new Quantity();
			CommonUtility.OpenPopupNonTopmost(scalePopup);
		}
		
		private void scalePopupUpdateButton_Click(object sender, RoutedEventArgs e) {
			// Pushes pending bound values, such as the custom scale text, into OtherScale before
			// it is read.
			CommonUtility.UpdateAllDataBindings(this);
			
			Quantity scale = null;
			if(doubleScaleRadioButton.IsChecked.Value){
				scale = new Quantity(2);
			} else if(halveScaleRadioButton.IsChecked.Value){
				scale = new Quantity(0.5);
			} else if(otherScaleRadioButton.IsChecked.Value && CommonUtility.IsValid(scalePopup)){
				scale = OtherScale;
			}
			
			// If no option yields a value, for example the custom scale fails validation, the
			// popup stays open and nothing is scaled.
			if(scale != null && scale.HasValue) {
				ScaleRecipe(scale);
				scalePopup.IsOpen = false;
			}
		}
		
		private void scalePopupCancelButton_Click(object sender, RoutedEventArgs e) {
			scalePopup.IsOpen = false;
		}

		/// <summary>
		/// Factors compose. Scaling by 2 and then by 0.5 leaves ScaledFactor at 1, so IsScaled
		/// becomes false. Ingredients without an amount are skipped, and Yield and Servings are
		/// scaled only when non-null.
		/// </summary>
		private void ScaleRecipe(Quantity scale) {
			ScaledFactor *= scale;

		    foreach (RecipeIngredient ingredient in Recipe.Ingredients) {
		        if(ingredient.Amount.HasValue) {
                	ingredient.Amount *= scale;
		        }
		    }

			if(Recipe.Yield != null) {
				Recipe.Yield *= scale;
			}

			if(Recipe.Servings != null) {
				Recipe.Servings *= scale;
			}
			
			// These two properties are computed rather than stored, so their change notifications
			// must be raised here by hand.
			NotifyPropertyChanged("ScaledFactorText");
			NotifyPropertyChanged("IsScaled");
		}
		
		public string ScaledFactorText {
			get {
				string scaledFactorText = null;
				if(IsScaled) {
					scaledFactorText = "Recipe is currently scaled to " + ScaledFactor.FormattedValue + " times the original quantities\n" +
							"NOTE: If there are any amounts in the instructions section (like 'add 2 tsp of flour') then you need to scale those quantities yourself.";
				}
				return scaledFactorText;
			}
		}

		public bool IsScaled { 
			get {
				// Compares with Equals against a fresh Quantity(1), so any factor equal in value
				// to 1 counts as unscaled.
				return ScaledFactor != null && !ScaledFactor.Equals(new Quantity(1));
			}
		}

		private void UnscaleHyperlink_Click(object sender, RoutedEventArgs e) {
			UnscaleRecipe();
		}
		
		private void UnscaleRecipe() {
			// Example: with ScaledFactor 2 the unscale factor is 0.5, which halves every amount
			// back and brings ScaledFactor to 1.
			Quantity unscaleFactor = new Quantity(1) / ScaledFactor;
			ScaleRecipe(unscaleFactor);
		}
		
		private void otherScaleTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(otherScaleTextBox.IsVisible) {
				otherScaleTextBox.Focus();
		    }
		}
		
		private void popup_DragDelta(object sender, DragDeltaEventArgs e) {
			CommonUtility.MovePopup((Thumb)sender, e);
		}

		private void emailButton_Click(object sender, RoutedEventArgs e) {
			// Builds a self-contained HTML page from the recipe's current values, so a scaled
			// recipe is exported with its scaled amounts.
			StringBuilder htmlBuffer = new StringBuilder();
			htmlBuffer.Append("<html>");

			htmlBuffer.Append("<head>");
			htmlBuffer.Append("<style type='text/css'>");
			htmlBuffer.Append(Properties.Resources.notification_styles);
			htmlBuffer.Append("</style>");
			htmlBuffer.Append("</head>");

			htmlBuffer.Append("<body>");

			htmlBuffer.Append("<h2>");
			htmlBuffer.Append(Recipe.Name);
			htmlBuffer.Append("</h2>");

			if(Recipe.HasSource) {
				htmlBuffer.Append("<div>");
				htmlBuffer.Append("From: ");
				htmlBuffer.Append(RecipeDAO.GetFullSource(Recipe.SourceID));
				htmlBuffer.Append("</div>");
			}
			
			// With servings, yield goes in parentheses, e.g. "Serves 4 (2 loaves)", or "Serves 4
			// (Makes 2)" when no unit is set; without servings it reads "Makes 2 loaves".
			if(Recipe.HasServings) {
				htmlBuffer.Append("<div>");
				htmlBuffer.Append("Serves ");
				htmlBuffer.Append(Recipe.Servings);

				if(Recipe.Yield.HasValue) {
					htmlBuffer.Append(" (");
					if(StringUtils.IsNotEmpty(Recipe.YieldUom)) {
						htmlBuffer.Append(Recipe.Yield.Value);
						htmlBuffer.Append(" ");
						htmlBuffer.Append(Recipe.YieldUom);
					} else {
						htmlBuffer.Append("Makes ");
						htmlBuffer.Append(Recipe.Yield.Value);
					}
					htmlBuffer.Append(")");
				}
				htmlBuffer.Append("</div>");
			} else if(Recipe.Yield.HasValue) {
				htmlBuffer.Append("<div>");
				htmlBuffer.Append("Makes ");
				htmlBuffer.Append(Recipe.Yield.Value);
				if(StringUtils.IsNotEmpty(Recipe.YieldUom)) {
					htmlBuffer.Append(" ");
					htmlBuffer.Append(Recipe.YieldUom);
				}
				htmlBuffer.Append("</div>");
			}

			if(Recipe.HasPrepTime) {
				htmlBuffer.Append("<div>");
				htmlBuffer.Append("Prep Time: ");
				htmlBuffer.Append(Recipe.PrepTimeDisplay);
				htmlBuffer.Append("</div>");
			}

			if(Recipe.HasDifficulty) {
				htmlBuffer.Append("<div>");
				htmlBuffer.Append("Difficulty: ");
				htmlBuffer.Append(Recipe.Difficulty);
				htmlBuffer.Append("</div>");
			}

			htmlBuffer.Append("<h3>Ingredients</h3>");
			htmlBuffer.Append("<ul>");
			foreach(RecipeIngredient ingredient in Recipe.Ingredients) {
				htmlBuffer.Append("<li>");
				htmlBuffer.Append(ingredient.DisplayText);
				htmlBuffer.Append("</li>");
			}
			htmlBuffer.Append("</ul>");

			htmlBuffer.Append("<h3>Instructions</h3>");
			htmlBuffer.Append("<ol>");
			foreach(RecipeInstruction instruction in Recipe.Instructions) {
				htmlBuffer.Append("<li>");
				htmlBuffer.Append(instruction.Text);
				htmlBuffer.Append("</li>");
			}
			htmlBuffer.Append("</ol>");

			htmlBuffer.Append("</body>");

			htmlBuffer.Append("</html>");

			CommonUtility.CopyToClipboard(htmlBuffer.ToString(), "Intended for HTML editors...");
            DialogUtility.ShowInfo("The recipe has been copied to your clipboard... you can paste it into an email now");
		}
		
		private void RecipeSourceHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
			// Opens the source link outside the application and marks the event handled so the
			// page itself does not navigate to it.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;     
		    }
		}
}
