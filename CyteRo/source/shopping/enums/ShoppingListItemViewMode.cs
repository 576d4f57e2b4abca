/*
 * Selects which shopping list items are shown: those still needed, all items, or those already
 * got.
 */
namespace CyteRo.source.shopping.enums {
    public enum ShoppingListItemViewMode {
        StillNeed,
        AllItems,
        AlreadyGot
    }
}
