/*
 * Defines two grouping styles for lists of values: grouped in folders or shown flat.
 */
namespace CyteRo.ui.admin {
    internal enum LovGroupingType {
        Folder,
        Flat
    }
}
