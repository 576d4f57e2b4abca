/*
 * Hosts an embedded web browser in which the user finds a recipe page, then scrapes that page into
 * a new Recipe and opens it in the edit page. Text in the address box is treated as a URL if it
 * contains a dot, and otherwise as a Google search. The browser's Navigating and Navigated events
 * keep the address box, the loading and loaded flags and _currentUri in step. Saving is refused
 * until a page has finished loading, and the scraper receives the URI of the last completed
 * navigation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Reflection;
using System.ComponentModel;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.import;

namespace CyteRo.ui.recipe {
	public partial class RecipeWebScraperPage : Page, INotifyPropertyChanged {
		/// <summary>
		/// URI of the last completed navigation, passed to the scraper; null until a navigation
		/// finishes.
		/// </summary>
		private Uri _currentUri = null;
		private bool _webpageLoading;
		private bool _webpageLoaded;
		
		public RecipeWebScraperPage() {
			InitializeComponent();
			DataContext = this;
		}
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		private void NotifyPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
		}
		
		public bool IsWebpageLoading {
            get { return _webpageLoading; }
            set { 
				if(_webpageLoading != value) {
					_webpageLoading = value;
					NotifyPropertyChanged("IsWebpageLoading");
				}
			}
		}

		public bool IsWebpageLoaded {
            get { return _webpageLoaded; }
            set { 
				if(_webpageLoaded != value) {
					_webpageLoaded = value;
					NotifyPropertyChanged("IsWebpageLoaded");
				}
			}
		}

        private void Page_Loaded(object sender, RoutedEventArgs e) {
			// The landing page is shown only while the address box is empty.
			if(StringUtils.IsEmpty(locationTextBox.Text)) {
				webBrowser.NavigateToString(Properties.Resources.RecipeWebScraperLandingPage);
			}
        }

		private void GoButton_Click(object sender, RoutedEventArgs e) {
			LoadNewLocation();
		}
        
        private void LoadNewLocation() {
        	string text = locationTextBox.Text;
        	if(StringUtils.IsEmpty(text)) {
        		return;
        	}
        	
        	if(StringUtils.Contains(text,".")) {
        		if(!StringUtils.StartsWithIgnoreCase(text, "http://") && !StringUtils.StartsWithIgnoreCase(text, "https://")) {
        			text = "http://" + text;
        		}
				webBrowser.Navigate(text);
				return;        		
        	}
        	
        	webBrowser.Navigate("http://www.google.com/search?q=" + Uri.EscapeDataString(text));
        }

        /// <summary>
        /// Also fires for links followed inside the page, so the address box tracks the browser.
        /// Clearing the loaded flag blocks saving while the page loads.
        /// </summary>
        private void webBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e) {
        	if(e.Uri != null) {
				locationTextBox.Text = e.Uri.ToString();
			}
			IsWebpageLoaded = false;
			IsWebpageLoading = true;
        }

        private void webBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e) {
            HideScriptErrors(webBrowser, true);
        	_currentUri = e.Uri;
			IsWebpageLoading = false;
			IsWebpageLoaded = true;
        }
        
        /// <summary>
        /// Uses reflection to read the WebBrowser's private underlying browser object and set its
        /// Silent property, which suppresses script error dialogs. It returns quietly if the field
        /// or its value is missing.
        /// </summary>
        private void HideScriptErrors(WebBrowser wb, bool Hide) {
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }

		private void SaveRecipeButton_Click(object sender, RoutedEventArgs e) {
			if(!IsWebpageLoaded) {
            	DialogUtility.ShowInfo("Please wait until the page finishes loading");
				return;
			}
			
        	RecipeWebScraper scraper = new RecipeWebScraper(_currentUri);
			Recipe recipe = scraper.Scrape();
			// A null result from the scraper leaves the user on this page.
			if(recipe != null) {
				RecipeEditPage page = new RecipeEditPage(recipe);
				NavigationService.Navigate(page);
			}
		}

        private void GoBackImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Moves through the embedded browser's own history, not the application's page
            // journal.
            if (webBrowser.CanGoBack) {
                webBrowser.GoBack();
            }
        }

        private void GoForwardImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (webBrowser.CanGoForward) {
                webBrowser.GoForward();
            }
        }
    }
}
