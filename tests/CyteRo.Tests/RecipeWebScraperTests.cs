using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.import;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Find Recipes → Save Recipe: the scraper downloads the page over HTTP from a local listener serving
    /// the files in pages/. Pages without recipe markup and HTTP errors end in a dialog, which cannot
    /// run here, and so do pages with images (the decoding failure is logged).
    /// </summary>
    public sealed class RecipeWebScraperTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string address = "http://127.0.0.1:" + FreePort() + "/";

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public RecipeWebScraperTests()
        {
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] page = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pages", context.Request.Url.Segments.Last()));
                        context.Response.ContentType = "text/html";
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // listener closed
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private Recipe Scrape(string page)
        {
            return new RecipeWebScraper(new Uri(address + page)).Scrape();
        }

        private static string[] Texts(Recipe recipe)
        {
            return recipe.Instructions.Select(i => i.Text).ToArray();
        }

        [Fact]
        public void ReadsSchemaOrgMicrodata()
        {
            Recipe recipe = Scrape("schema-org.html");

            // The author's nested name is not the recipe's name; entities are decoded.
            Assert.Equal("Buttermilk Pancakes", recipe.Name);
            Assert.Equal("Light & fluffy pancakes.", recipe.Description);
            Assert.Equal("127.0.0.1", recipe.Source);
            Assert.Equal(address + "schema-org.html", recipe.URL);
            Assert.Equal(new[] { "flour", "buttermilk" }, recipe.Ingredients.Select(i => i.IngredientName));
            Assert.Equal(new[] { "cups", "cups" }, recipe.Ingredients.Select(i => i.Uom));
            Assert.Equal("sifted", recipe.Ingredients[0].Preparation);
            // The "Instructions" heading is dropped and the bold word stays inside its step.
            Assert.Equal(new[] { "Whisk the flour and buttermilk.", "Fry on a hot griddle." }, Texts(recipe));
            Assert.Null(recipe.PrepTimeHours);
            Assert.Equal(10, recipe.PrepTimeMinutes);
            Assert.Equal(1, recipe.CookTimeHours);
            Assert.Equal(5, recipe.CookTimeMinutes);
            Assert.Equal(4, recipe.Servings);
            Assert.Null(recipe.Yield);
            Assert.Equal("Calories: 250 calories\nFat: 9 g", recipe.Nutrition);
        }

        [Fact]
        public void ReadsDataVocabularyMicrodata()
        {
            Recipe recipe = Scrape("data-vocabulary.html");

            // The ingredients' own "name" properties leave the recipe's name alone.
            Assert.Equal("Chicken Soup", recipe.Name);
            Assert.Equal("A warming soup.", recipe.Description);
            Assert.Equal(new[] { "chicken", "water" }, recipe.Ingredients.Select(i => i.IngredientName));
            Assert.Equal("quarts", recipe.Ingredients[1].Uom);
            Assert.Equal(new[] { "Simmer everything for two hours." }, Texts(recipe));
            Assert.Equal(2, recipe.TotalTimeHours);
            Assert.Null(recipe.TotalTimeMinutes);
            // "Makes 6 bowls" is a yield, not servings.
            Assert.Equal(6, recipe.Yield);
            Assert.Null(recipe.Servings);
        }

        [Fact]
        public void ReadsHRecipeMicroformat()
        {
            Recipe recipe = Scrape("hrecipe.html");

            Assert.Equal("Beef Chili", recipe.Name);
            Assert.Equal("Hearty chili.", recipe.Description);
            // An ingredient without an itemUnit ("Salt to taste") is left out.
            Assert.Equal(new[] { "ground beef", "beans" }, recipe.Ingredients.Select(i => i.IngredientName));
            Assert.Equal(new[] { "lb", "cans" }, recipe.Ingredients.Select(i => i.Uom));
            Assert.Equal("drained", recipe.Ingredients[1].Preparation);
            Assert.Equal(new[] { "Brown the beef.", "Add the beans and simmer." }, Texts(recipe));
            Assert.Equal(20, recipe.PrepTimeMinutes);
            Assert.Equal(8, recipe.Servings);
        }
    }
}
