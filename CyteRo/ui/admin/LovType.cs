namespace CyteRo.ui.admin {
    /// <summary>
    /// The lists of values that can be edited in the admin area
    /// </summary>
    public enum LovType {
        /// <summary>
        /// Order sets the underlying numbers; insert new entries at the end.
        /// </summary>
        Category
      , Source
      , Author
      , Uom
      , YieldUom
      , Difficulty
      , PriceRange
      , PrepTimeRange
    }
}
