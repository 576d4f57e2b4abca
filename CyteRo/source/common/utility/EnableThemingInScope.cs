using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyteRo.source.common.utility {

	/// <summary>
	/// While it lives (a using block), activates a Windows activation context built from the
	/// manifest System.Windows.Forms carries (resource 101, common controls version 6), so a
	/// TaskDialog or MessageBox opened inside the block is drawn with visual styles.
	/// </summary>
	public class EnableThemingInScope : IDisposable {
		private const int ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;
		private const int ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x008;
		private static IntPtr hActCtx = IntPtr.Zero;
		private IntPtr cookie = IntPtr.Zero;

		public EnableThemingInScope(bool enable) {
			if (enable && OSFeature.Feature.IsPresent(OSFeature.Themes) && EnsureActivationContextCreated()) {
				if (!ActivateActCtx(hActCtx, out cookie)) {
					cookie = IntPtr.Zero;
				}
			}
		}

		public void Dispose() {
			if (cookie != IntPtr.Zero) {
				DeactivateActCtx(0, cookie);
				cookie = IntPtr.Zero;
			}
		}

		/// <summary>
		/// The context is created once and kept for the life of the process.
		/// </summary>
		private static bool EnsureActivationContextCreated() {
			lock (typeof(EnableThemingInScope)) {
				if (hActCtx == IntPtr.Zero) {
					ACTCTX context = new ACTCTX();
					context.cbSize = Marshal.SizeOf(typeof(ACTCTX));
					context.lpSource = typeof(Form).Assembly.Location;
					context.lpAssemblyDirectory = Path.GetDirectoryName(context.lpSource);
					context.lpResourceName = (IntPtr)101;
					context.dwFlags = ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID | ACTCTX_FLAG_RESOURCE_NAME_VALID;
					IntPtr handle = CreateActCtx(ref context);
					// INVALID_HANDLE_VALUE (-1) means no context; it is tried again next time.
					if (handle != new IntPtr(-1)) {
						hActCtx = handle;
					}
				}
				return hActCtx != IntPtr.Zero;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ACTCTX {
			public int cbSize;
			public int dwFlags;
			public string lpSource;
			public ushort wProcessorArchitecture;
			public ushort wLangId;
			public string lpAssemblyDirectory;
			public IntPtr lpResourceName;
			public string lpApplicationName;
			public IntPtr hModule;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateActCtxW")]
		private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

		[DllImport("kernel32.dll")]
		private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

		[DllImport("kernel32.dll")]
		private static extern bool DeactivateActCtx(int dwFlags, IntPtr lpCookie);
	}
}
