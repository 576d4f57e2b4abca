/*
 * Pairs an identifier with a unit-of-measure text; both are plain settable strings.
 */
namespace CyteRo.source.common.beans {
    public class UnitOfMeasure {
        #region Properties
        public string ID {
            get;
            set;
        }

        public string Uom {
            get;
            set;
        }
        #endregion
    }
}
