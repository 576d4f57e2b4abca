/*
 * Orders files by the text after the first hyphen in each name, using culture-sensitive string
 * comparison.
 */
using System.Collections.Generic;
using System.IO;
namespace CyteRo.source.common.utility {
	class SyncFileComparer : IComparer<FileInfo> {

		public int Compare(FileInfo f1, FileInfo f2) {
			return StringUtils.SubstringAfterIgnoreCase(f1.Name, "-")
				.CompareTo(StringUtils.SubstringAfterIgnoreCase(f2.Name, "-"));
		}
	}
}
