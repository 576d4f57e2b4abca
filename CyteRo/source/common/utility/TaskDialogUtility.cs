/*
 * Binds the comctl32 TaskDialog function, which DialogUtility.Show calls for themed dialogs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyteRo.source.common.utility {
	public class TaskDialogUtility {
		/// <summary>
		/// With PreserveSig false, a failing HRESULT throws, sending DialogUtility.Show to its
		/// MessageBox fallback.
		/// </summary>
		[DllImport("comctl32.dll", EntryPoint = "TaskDialog", CharSet = CharSet.Unicode, PreserveSig = false)]
		public static extern TaskDialogResult TaskDialog(IntPtr hWndParent, IntPtr hInstance, string title, string mainInstruction, string content, TaskDialogButtons buttons, TaskDialogIcon icon);

		private TaskDialogUtility() {
		}
	}
}
