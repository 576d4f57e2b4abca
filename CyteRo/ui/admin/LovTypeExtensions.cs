/*
 * Translates each LovType value into admin UI metadata: a plural heading, a singular entity label,
 * a grouping style and a range flag. The two label methods return null for any value without a
 * case, while GroupingType throws, so new enum members need cases in all three switches.
 */
using System;

namespace CyteRo.ui.admin
{
    internal static class LovTypeExtensions
    {
        /// <summary>
        /// Plural heading text, for example Uom gives "Units Of Measure" and PriceRange gives
        /// "Recipe Price Ranges".
        /// </summary>
        public static string DisplayName(this LovType lovType)
        {
            switch (lovType)
            {
                case LovType.Category:
                    return "Categories";
                case LovType.Source:
                    return "Sources";
                case LovType.Author:
                    return "Authors";
                case LovType.Uom:
                    return "Units Of Measure";
                case LovType.YieldUom:
                    return "Yield Units of Measure";
                case LovType.Difficulty:
                    return "Difficulties";
                case LovType.PriceRange:
                    return "Recipe Price Ranges";
                case LovType.PrepTimeRange:
                    return "Recipe Prep Time Ranges";
                default:
                    // Callers get null rather than an exception for an unlisted value, so display
                    // code must tolerate a missing heading.
                    return null;
            }
        }

        /// <summary>
        /// Singular counterpart of DisplayName, used where one item is named, for example
        /// Difficulty gives "Difficulty".
        /// </summary>
        public static string EntityName(this LovType lovType)
        {
            switch (lovType)
            {
                case LovType.Category:
                    return "Category";
                case LovType.Source:
                    return "Source";
                case LovType.Author:
                    return "Author";
                case LovType.Uom:
                    return "Unit Of Measure";
                case LovType.YieldUom:
                    return "Yield Unit of Measure";
                case LovType.Difficulty:
                    return "Difficulty";
                case LovType.PriceRange:
                    return "Recipe Price Range";
                case LovType.PrepTimeRange:
                    return "Recipe Prep Time Range";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only Category and Source group as Folder; every other listed type is Flat.
        /// </summary>
        public static LovGroupingType GroupingType(this LovType lovType)
        {
            switch (lovType)
            {
                case LovType.Category:
                    return LovGroupingType.Folder;
                case LovType.Source:
                    return LovGroupingType.Folder;
                case LovType.Author:
                    return LovGroupingType.Flat;
                case LovType.Uom:
                    return LovGroupingType.Flat;
                case LovType.YieldUom:
                    return LovGroupingType.Flat;
                case LovType.Difficulty:
                    return LovGroupingType.Flat;
                case LovType.PriceRange:
                    return LovGroupingType.Flat;
                case LovType.PrepTimeRange:
                    return LovGroupingType.Flat;
                default:
                    // Unlike the label methods, an unlisted value fails loudly here instead of
                    // yielding a default grouping.
                    throw new Exception("LovType not supported in Grouping Type");
            }
        }

        public static bool IsRange(this LovType lovType)
        {
            // Exactly two types count as ranges; all other values, including unlisted ones, give
            // false.
            return lovType == LovType.PriceRange || lovType == LovType.PrepTimeRange;
        }
    }
}
