/*
 * Downloads a web page, finds recipe markup in its HTML and fills one Recipe from it. Scrape
 * fetches the page with a single WebClient and first tries schema.org or data-vocabulary.org
 * microdata. It falls back to the hRecipe class microformat only when no microdata root element
 * exists. When a scrape succeeds, it adds nutrition microdata and the largest downloadable image.
 * The scrape helpers write into the shared recipe, imageUrls and debugLines fields, so a second
 * Scrape call on the same instance adds to lists already filled by the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Media.Imaging;
using HtmlAgilityPack;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.import
{
	class RecipeWebScraper
	{
		/// <summary>
		/// Page address: copied into the recipe's Source and URL, and used as the base for
		/// resolving relative image addresses.
		/// </summary>
		Uri uri;
		Recipe recipe = new Recipe();
		/// <summary>
		/// Image addresses exactly as found in the markup, possibly relative; GetBestImage resolves
		/// them against uri.
		/// </summary>
		List<string> imageUrls = new List<string>();
		/// <summary>
		/// Every itemprop seen, with its raw text; Scrape writes these lines to recipe_debug.txt in
		/// the temp folder.
		/// </summary>
		List<string> debugLines = new List<string>();

		public RecipeWebScraper(Uri uri)
		{
			this.uri = uri;
		}

		/// <summary>
		/// Returns the filled recipe, or null after showing a dialog or logging an error; callers
		/// only need to test for null.
		/// </summary>
		public Recipe Scrape()
		{
			try
			{
				recipe.Source = uri.Host;
				recipe.URL = uri.ToString();

				string html = null;
				using (WebClient webClient = new WebClient())
				{
					using (Stream stream = webClient.OpenRead(uri))
					{
						using (StreamReader sr = new StreamReader(stream))
						{
							html = sr.ReadToEnd();
						}
					}

					// A copy of the downloaded HTML is written to the temp folder before the empty
					// check, overwriting the previous copy each call.
					using (StreamWriter sr = new StreamWriter(Path.Combine(Path.GetTempPath(), "recipe.html")))
					{
						sr.Write(html);
					}

					if (StringUtils.IsEmpty(html))
					{
						DialogUtility.ShowError("Sorry - couldn't retrieve your recipe");
						return null;
					}

					HtmlDocument doc = new HtmlDocument();
					doc.LoadHtml(html);
					bool success = false;

					// check for schema.org recipe markup
					HtmlNode recipeNode = doc.DocumentNode.SelectSingleNode("//*[@itemscope and (@itemtype='http://schema.org/Recipe' or @itemtype='http://data-vocabulary.org/Recipe')]");
					// When a microdata root exists, the hRecipe branch below is skipped even if
					// this scrape returns false.
					if (recipeNode != null)
					{
						success = ScrapeUsingSchemaOrRecipeVocabularyDotOrg(recipeNode, webClient);
					}

					// hRecipe microformat
					if (recipeNode == null)
					{
						// XPath contains() also matches longer class names, but only the first
						// such element is taken here, without the whole-token check
						// GetNodesByClass does.
						recipeNode = doc.DocumentNode.SelectSingleNode("//*[contains(@class, 'hrecipe')]");
						if (recipeNode != null)
						{
							success = ScrapeUsingHRecipeMicroformat(recipeNode, webClient);
						}
					}

					// check for nutritional information
					if (success)
					{
						// Nutrition is looked up across the whole document, not only inside the
						// recipe element.
						HtmlNode nutritionNode = doc.DocumentNode.SelectSingleNode("//*[@itemscope and (@itemtype='http://schema.org/NutritionInformation')]");
						if (nutritionNode != null)
						{
							ScrapeNutritionUsingSchemaDotOrg(nutritionNode);
						}
					}

					if (debugLines.Count > 0)
					{
						using (StreamWriter sr = new StreamWriter(Path.Combine(Path.GetTempPath(), "recipe_debug.txt")))
						{
							sr.Write(string.Join("\r\n", debugLines));
						}
					}

					if (success)
					{
						if (imageUrls.Count > 0)
						{
							BitmapSource bitmap = GetBestImage(webClient);
							if (bitmap != null)
							{
								byte[] bitmapEncodedData = ImageUtility.EncodeImage(bitmap, ".png");
								// The value passed is the bitmap's pixel height capped per copy: a
								// 1200-pixel-tall image gives 480 for Photo and 180 for the
								// thumbnail, a 300-pixel one gives 300 and 180.
								recipe.Photo = ImageUtility.CreateImage(bitmapEncodedData, 0, Math.Min(bitmap.PixelHeight, 480));
								recipe.ThumbnailPhoto = ImageUtility.CreateImage(bitmapEncodedData, 0, Math.Min(bitmap.PixelHeight, 180));
								recipe.PhotoChanged = true;
							}
						}
						return recipe;
					}
					else
					{
						DialogUtility.ShowInfo("Sorry, could not find a recipe on this page.  If this is a recipe page, the website may not support automatic recipe saving.");
					}
				}
			}
			// Some websites reject client programs.  Check for a forbidden http status code and tell
			// the user that the webiste is rejecting us.
			catch (WebException ex)
			{
				// Only an HTTP 403 response gets the friendly dialog; every other web failure,
				// including other status codes, goes to the error log.
				bool isProcessed = false;
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					HttpWebResponse response = ex.Response as HttpWebResponse;
					if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
					{
						DialogUtility.ShowInfo("Error saving recipe", "This website does not allow saving recipes");
						isProcessed = true;
					}
				}
				if (!isProcessed)
				{
					LogUtility.ProcessError(ex, "An error occured while trying to save the recipe");
				}
			}
			catch (Exception ex)
			{
				LogUtility.ProcessError(ex, "An error occured while trying to save the recipe");
			}
			// Reached after a handled exception and after the "could not find a recipe" dialog.
			return null;
		}

		/// <summary>
		/// Returns false only when the root has no itemprop descendants; otherwise true, even if no
		/// property matched. Property names are compared lower-cased, so "recipeYield" and
		/// "recipeyield" are treated the same.
		/// </summary>
		private bool ScrapeUsingSchemaOrRecipeVocabularyDotOrg(HtmlNode recipeNode, WebClient webClient)
		{
			// collect all itemprops
			HtmlNodeCollection itempropNodes = recipeNode.SelectNodes(".//*[@itemprop]");
			if (itempropNodes == null || itempropNodes.Count == 0)
			{
				return false;
			}

			foreach (HtmlNode node in itempropNodes)
			{
				string itemprop = node.GetAttributeValue("itemprop", "");
				debugLines.Add("ITEMPROP [" + itemprop + "]: " + node.InnerText);

				// Reset for every node so one time property never inherits values from another.
				double? hours = null;
				double? minutes = null;

				switch (itemprop.ToLower())
				{
					// name
					case ("name"):
						// ignore nested names
						if (!StringUtils.IsEmpty(GetAncestorItemProps(node)))
						{
							// continue moves on to the next itemprop node, skipping the rest of
							// this iteration.
							continue;
						}
						recipe.Name = CleanText(node.InnerText);
						break;

					// ingredients
					case ("ingredients"):
					case ("ingredient"):
						// Each ingredient element becomes its own RecipeIngredient, in document
						// order.
						RecipeIngredient ingredient = new RecipeIngredient();
						ingredient.ReadFromText(CleanText(node.InnerText));
						recipe.Ingredients.Add(ingredient);
						break;

					// instructions
					case ("recipeinstructions"):
					case ("instructions"):
						this.CollectRecipeInstructions(node, recipe.Instructions, false);
						break;

					// description
					case ("description"):
					case ("summary"):
						// ignore nested descriptions
						if (!StringUtils.IsEmpty(GetAncestorItemProps(node)))
						{
							continue;
						}
						recipe.Description = CleanText(node.InnerText);
						break;

					// image - choose the largest image
					case ("image"):
					case ("photo"):
						// The content attribute (as on meta tags) is preferred over src.
						string imageSrc = node.GetAttributeValue("content", "");
						if (StringUtils.IsEmpty(imageSrc))
						{
							imageSrc = node.GetAttributeValue("src", "");
						}
						if (StringUtils.IsNotEmpty(imageSrc))
						{
							imageUrls.Add(imageSrc);
						}
						break;

					// yield
					case ("recipeyield"):
					case ("yield"):
						HandleYield(node);
						break;

					// times
					case ("preptime"):
						// An unparseable time still overwrites any earlier value with nulls.
						ParseEncodedTime(node, out hours, out minutes);
						recipe.PrepTimeHours = hours;
						recipe.PrepTimeMinutes = minutes;
						break;
					case ("cooktime"):
						ParseEncodedTime(node, out hours, out minutes);
						recipe.CookTimeHours = hours;
						recipe.CookTimeMinutes = minutes;
						break;
					case ("totaltime"):
						ParseEncodedTime(node, out hours, out minutes);
						recipe.TotalTimeHours = hours;
						recipe.TotalTimeMinutes = minutes;
						break;
				}
			}

			return true;
		}

		/// <summary>
		/// Always returns true, even when none of the classes below is present.
		/// </summary>
		private bool ScrapeUsingHRecipeMicroformat(HtmlNode recipeNode, WebClient webClient)
		{
			// name
			HtmlNode nameNode = GetSingleNodeByClass(recipeNode, "fn");
			if (nameNode != null)
			{
				recipe.Name = CleanText(nameNode.InnerText);
			}

			// ingredients
			List<HtmlNode> ingredientNodes = GetNodesByClass(recipeNode, "ingredient");
			if (ingredientNodes != null)
			{
				foreach (HtmlNode ingredientNode in ingredientNodes)
				{
					// An ingredient is added only when it has an itemUnit child; the quantity, if
					// any, is put in front, so "2" and "cups" give "2 cups".
					HtmlNode qtyNode = GetSingleNodeByClass(ingredientNode, "itemQuantity");
					HtmlNode unitNode = GetSingleNodeByClass(ingredientNode, "itemUnit");
					if (unitNode != null)
					{
						string text = unitNode.InnerText;
						if (qtyNode != null)
						{
							text = qtyNode.InnerText + " " + text;
						}
						RecipeIngredient ingredient = new RecipeIngredient();
						ingredient.ReadFromText(CleanText(text));
						recipe.Ingredients.Add(ingredient);
					}
				}
			}

			// instructions
			HtmlNode instructionsNode = GetSingleNodeByClass(recipeNode, "instructions");
			if (instructionsNode != null)
			{
				CollectRecipeInstructions(instructionsNode, recipe.Instructions, false);
			}

			// description
			HtmlNode descriptionNode = GetSingleNodeByClass(recipeNode, "summary");
			if (descriptionNode != null)
			{
				recipe.Description = CleanText(descriptionNode.InnerText);
			}

			// image - choose the largest image
			HtmlNode photoNode = GetSingleNodeByClass(recipeNode, "photo");
			if (photoNode != null)
			{
				string imageSrc = photoNode.GetAttributeValue("src", "");
				if (StringUtils.IsNotEmpty(imageSrc))
				{
					imageUrls.Add(imageSrc);
				}
			}

			// yield
			HtmlNode yieldNode = GetSingleNodeByClass(recipeNode, "yield");
			if (yieldNode != null)
			{
				HandleYield(yieldNode);
			}

			// prep time
			HtmlNode prepTimeNode = GetSingleNodeByClass(recipeNode, "preptime");
			if (prepTimeNode != null)
			{
				// The time is read only from a value-title child, whose attributes
				// ParseEncodedTime scans for a PT value.
				HtmlNode prepTimeValueTitleNode = GetSingleNodeByClass(prepTimeNode, "value-title");
				if (prepTimeValueTitleNode != null)
				{
					double? hours = null;
					double? minutes = null;
					ParseEncodedTime(prepTimeValueTitleNode, out hours, out minutes);
					recipe.PrepTimeHours = hours;
					recipe.PrepTimeMinutes = minutes;
				}
			}

			return true;
		}

		/// <summary>
		/// Builds one line per known nutrient, e.g. calories "250" and fatContent "10 g" give
		/// "Calories: 250\nFat: 10 g". Returns false when there are no itemprops; Nutrition stays
		/// unset when none match.
		/// </summary>
		private bool ScrapeNutritionUsingSchemaDotOrg(HtmlNode recipeNode)
		{
			// collect all itemprops
			HtmlNodeCollection itempropNodes = recipeNode.SelectNodes(".//*[@itemprop]");
			if (itempropNodes == null || itempropNodes.Count == 0)
			{
				return false;
			}

			List<string> nutrition = new List<string>();
			foreach (HtmlNode node in itempropNodes)
			{
				string itemprop = node.GetAttributeValue("itemprop", "");
				string text = CleanText(node.InnerText);
				debugLines.Add("ITEMPROP [" + itemprop + "]: " + node.InnerText);

				switch (itemprop.ToLower())
				{
					case ("servingsize"):
						nutrition.Add("Serving Size: " + text);
						break;
					case ("calories"):
						nutrition.Add("Calories: " + text);
						break;
					case ("carbohydratecontent"):
						nutrition.Add("Carbohydrates: " + text);
						break;
					case ("cholesterolcontent"):
						nutrition.Add("Cholesterol: " + text);
						break;
					case ("fatcontent"):
						nutrition.Add("Fat: " + text);
						break;
					case ("fibercontent"):
						nutrition.Add("Fiber: " + text);
						break;
					case ("proteincontent"):
						nutrition.Add("Protein: " + text);
						break;
					case ("saturatedfatcontent"):
						nutrition.Add("Saturated Fat: " + text);
						break;
					case ("sodiumcontent"):
						nutrition.Add("Sodium: " + text);
						break;
					case ("sugarcontent"):
						nutrition.Add("Sugar: " + text);
						break;
					case ("transfatcontent"):
						nutrition.Add("Trans Fat: " + text);
						break;
					case ("unsaturatedfatcontent"):
						nutrition.Add("Unsaturated Fat: " + text);
						break;

				}
			}

			if (nutrition.Count > 0)
			{
				recipe.Nutrition = string.Join("\n", nutrition);
			}

			return true;
		}


		/// <summary>
		/// Never returns null. XPath contains() is a substring test, so for "photo" it also matches
		/// class="photo-large"; splitting on spaces and tabs keeps only whole class tokens. The
		/// class name is inserted into the XPath unescaped; every caller here passes a fixed name
		/// without quotes.
		/// </summary>
		private List<HtmlNode> GetNodesByClass(HtmlNode startNode, string className)
		{
			HtmlNodeCollection nodeCollection = startNode.SelectNodes(".//*[contains(@class, '" + className + "')]");
			List<HtmlNode> list = new List<HtmlNode>();
			if (nodeCollection != null)
			{
				foreach (HtmlNode node in nodeCollection)
				{
					string attributeClass = node.GetAttributeValue("class", "");
					if (attributeClass.Split(' ', '\t').Contains(className))
					{
						list.Add(node);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// First match in document order, or null.
		/// </summary>
		private HtmlNode GetSingleNodeByClass(HtmlNode startNode, string className)
		{
			List<HtmlNode> list = GetNodesByClass(startNode, className);
			if (list.Count > 0)
			{
				return list[0];
			}
			return null;
		}

		/// <summary>
		/// Walks from the parent up to the document root, joining every ancestor's itemprop with
		/// "|"; returns an empty string when none has one, which is all the callers test for.
		/// </summary>
		private string GetAncestorItemProps(HtmlNode node)
		{
			List<string> ancestorItemProps = new List<string>();
			node = node.ParentNode;
			while (node != null)
			{
				string itemprop = node.GetAttributeValue("itemprop", "");
				if (StringUtils.IsNotEmpty(itemprop))
				{
					ancestorItemProps.Add(itemprop);
				}
				node = node.ParentNode;
			}
			return string.Join("|", ancestorItemProps);
		}

		/// <summary>
		/// This analyzes all the images found in the recipe and tries to find the best one, the largest one.
		/// </summary>
		private BitmapSource GetBestImage(WebClient webClient)
		{
			BitmapSource bitmap = null;
			// Starts at -1 so even a zero-pixel image beats it; on ties the earlier address wins.
			long bestPixels = -1;
			foreach (string url in imageUrls)
			{
				try
				{
					// Each address is resolved against the page's address.
					byte[] bitmapData = webClient.DownloadData(new Uri(uri, url));

					BitmapImage bmp = new BitmapImage();
					bmp.BeginInit();
					// A failed download or data that cannot be decoded is logged and skipped, so
					// one bad address does not stop the rest.
					bmp.StreamSource = new MemoryStream(bitmapData);
					bmp.EndInit();
					// Freezing makes the WPF bitmap read-only and usable from other threads.
					bmp.Freeze();

					long pixels = bmp.PixelHeight * bmp.PixelWidth;
					if (pixels > bestPixels)
					{
						bitmap = bmp;
						bestPixels = pixels;
					}
				}
				catch (Exception ex)
				{
					LogUtility.ProcessError(ex);
				}
			}
			return bitmap;
		}

		/// <summary>
		/// Recursively turns a subtree into instructions. A node with its own non-blank text
		/// becomes one instruction holding all text beneath it, but only when its parent had no
		/// direct text. Nodes below a text-bearing parent return their text so it merges into that
		/// parent. For &lt;ol&gt;&lt;li&gt;Mix
		/// &lt;b&gt;well&lt;/b&gt;&lt;/li&gt;&lt;li&gt;Bake&lt;/li&gt;&lt;/ol&gt; this yields "Mix
		/// well" and "Bake".
		/// </summary>
		private string CollectRecipeInstructions(HtmlNode node, System.Collections.ObjectModel.ObservableCollection<RecipeInstruction> instructions, bool nodeHasStraightText)
		{
			bool hasStraightText = false;
			StringBuilder sb = new StringBuilder();

			// determine if this tag has direct text (not just nested tags with text)
			foreach (HtmlNode child in node.ChildNodes)
			{
				// Only direct text children count; whitespace between tags is ignored.
				if (child.NodeType == HtmlNodeType.Text && StringUtils.IsNotBlank(child.InnerText))
				{
					hasStraightText = true;
				}
			}
			foreach (HtmlNode child in node.ChildNodes)
			{
				if (child.NodeType == HtmlNodeType.Text)
				{
					string text = child.InnerText;
					if (StringUtils.IsNotBlank(text))
					{
						// The space keeps words from adjacent pieces apart; CleanText later passes
						// the joined text through CleanWhitespace.
						sb.Append(' ');
						sb.Append(text);
					}
				}
				else
				{
					string text = CollectRecipeInstructions(child, instructions, hasStraightText);
					if (StringUtils.IsNotBlank(text))
					{
						sb.Append(' ');
						sb.Append(text);
					}
				}
			}

			if (hasStraightText && !nodeHasStraightText)
			{
				string text = CleanText(sb.ToString());
				// Lone "Instructions" or "Directions" headings are dropped instead of becoming
				// steps.
				if (!StringUtils.EqualsIgnoreCase(text, "instructions")
						&& !StringUtils.EqualsIgnoreCase(text, "directions"))
				{
					RecipeInstruction instruction = new RecipeInstruction();
					instruction.Text = text;
					instructions.Add(instruction);
				}
				// null tells the parent this text is already used, so it is not appended again.
				return null;
			}
			else
			{
				return sb.ToString();
			}
		}

		/// <summary>
		/// Uses the content attribute first, else the trimmed text. "4 servings" sets Servings to
		/// 4; "Makes 24 cookies" sets Yield to 24. "four servings" sets neither, because a
		/// two-token "servings" text never reaches the first-number branch.
		/// </summary>
		private void HandleYield(HtmlNode yieldNode)
		{
			string text = yieldNode.GetAttributeValue("content", "");
			if (StringUtils.IsEmpty(text))
			{
				text = yieldNode.InnerText.Trim();
			}

			if (StringUtils.IsNotEmpty(text))
			{
				// Split on single spaces only, so "12  servings" gives three tokens and is handled
				// as a yield of 12.
				string[] tokens = text.Split(' ');
				// for yield check for the words "x servings"
				if (tokens.Length == 2 && StringUtils.EqualsIgnoreCase(tokens[1], "servings"))
				{
					double y;
					if (double.TryParse(tokens[0], out y))
					{
						recipe.Servings = y;
						return;
					}
				}
				// otherwise parse the first number in the yield string
				else if (tokens.Length > 0)
				{
					double y;
					foreach (string token in tokens)
					{
						if (double.TryParse(token, out y))
						{
							recipe.Yield = y;
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the first attribute whose value starts with "PT", in either case. "PT1H30M" gives
		/// 1 hour and 30 minutes, "PT45M" gives null hours and 45 minutes, and "PT2H" gives 2 hours
		/// and null minutes. A value such as "P1DT2H" does not start with PT, so both outputs stay
		/// null.
		/// </summary>
		private void ParseEncodedTime(HtmlNode tagWithProp, out double? hours, out double? minutes)
		{
			hours = null;
			minutes = null;
			string value = null;
			foreach (HtmlAttribute attr in tagWithProp.Attributes)
			{
				// find "PT1H2M" attribute
				if (StringUtils.StartsWithIgnoreCase(attr.Value, "PT"))
				{
					value = attr.Value;
					break;
				}
			}

			if (StringUtils.IsNotEmpty(value))
			{
				string rest = StringUtils.SubstringAfterIgnoreCase(value, "PT");
				if (StringUtils.Contains(rest, "H"))
				{
					double parsedHours;
					if (double.TryParse(StringUtils.SubstringBeforeIgnoreCase(rest, "H"), out parsedHours))
					{
                        hours = parsedHours;
					}
					// Whatever follows the hours is kept so the minutes can be read from it.
					rest = StringUtils.SubstringAfterIgnoreCase(rest, "H");
				}
				double mins;
				if (StringUtils.Contains(rest, "M") && double.TryParse(StringUtils.SubstringBeforeIgnoreCase(rest, "M"), out mins))
				{
					minutes = mins;
				}
			}

		}

		/// <summary>
		/// Decodes HTML entities such as &amp;amp; before passing the text to CleanWhitespace.
		/// </summary>
		private string CleanText(string text)
		{
			return StringUtils.CleanWhitespace(WebUtility.HtmlDecode(text));
		}
	}
}
