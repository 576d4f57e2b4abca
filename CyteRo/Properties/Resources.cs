/*
 * Each property asks the ResourceManager for the string of the same name in this assembly's
 * Resources table, in the current UI culture, with the usual fallback to the neutral resources.
 */
using System.Globalization;
using System.Resources;

namespace CyteRo.Properties
{
    /// <summary>
    /// Reads the strings of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan = new ResourceManager("CyteRo.Properties.Resources", typeof(Resources).Assembly);

        internal static string RecipeWebScraperLandingPage
        {
            get { return resourceMan.GetString("RecipeWebScraperLandingPage", CultureInfo.CurrentUICulture); }
        }

        internal static string notification_styles
        {
            get { return resourceMan.GetString("notification_styles", CultureInfo.CurrentUICulture); }
        }
    }
}
