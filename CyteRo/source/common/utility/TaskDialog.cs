using System;

namespace CyteRo.source.common.utility {
    #region Custom Enums used to simplify TaskDialog creation/display and use results
    /// <summary>
    /// Standard buttons that can be shown in a TaskDialog
    /// </summary>
    [Flags]
    public enum TaskDialogButtons {
        /// <summary>
        /// Flag values are not in display order, so combine them with | and don't rely on order.
        /// </summary>
        OK = 0x0001,
        Cancel = 0x0008,
        Yes = 0x0002,
        No = 0x0004,
        Retry = 0x0010,
        Close = 0x0020
    }

    /// <summary>
    /// Used to pick one of the standard icons to display at the left of the TaskDialog
    /// </summary>
    public enum TaskDialogIcon {
        /// <summary>
        /// Displays no icon
        /// </summary>
        None,
        /// <summary>
        /// Displays the standard Warning icon
        /// </summary>
        Warning = ushort.MaxValue,
        /// <summary>
        /// Displays the standard Error (Red X) icon
        /// </summary>
        Error = ushort.MaxValue - 1,
        /// <summary>
        /// Displays the standard Information (letter 'i') icon
        /// </summary>
        Information = ushort.MaxValue - 2,
        /// <summary>
        /// Displays the standard Shield icon
        /// </summary>
        SecurityShield = ushort.MaxValue - 3,
        /// <summary>
        /// Displays the standard blue Shield icon
        /// </summary>
        SecurityShieldBlue = ushort.MaxValue - 4,
        /// <summary>
        /// Displays the standard Shield with Warning icon
        /// </summary>
        SecurityWarning = ushort.MaxValue - 5,
        /// <summary>
        /// Displays the standard Shield with Error icon
        /// </summary>
        SecurityError = ushort.MaxValue - 6,
        /// <summary>
        /// Displays the standard Shield with Success icon (shield with a green check mark)
        /// </summary>
        SecuritySuccess = ushort.MaxValue - 7,
        /// <summary>
        /// Displays the standard gray Shield icon
        /// </summary>
        SecurityShieldGray = ushort.MaxValue - 8
    }

    /// <summary>
    /// The button that was clicked in a TaskDialog
    /// </summary>
    public enum TaskDialogResult {
        /// <summary>
        /// Result codes are separate from the button flags: Cancel is 2 here but 8 as a button, so
        /// don't cast one to the other.
        /// </summary>
        OK = 0x0001,
        Cancel = 0x0002,
        Retry = 0x0004,
        Yes = 0x0006,
        No = 0x0007,
        Close = 0x0008
    }
    #endregion
}
