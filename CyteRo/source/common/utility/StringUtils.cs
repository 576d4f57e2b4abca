using System;

namespace CyteRo.source.common.utility {
    
    /// <summary>
    /// Comparison utility class to ease the writing of pointless
    /// if statements with null values tested.
    /// </summary>
    internal static class StringUtils {

		/// <summary>
		/// Compares any two objects through their string form. A null, an empty string, and an
		/// object whose ToString is empty all count as equal.
		/// </summary>
		public static bool EqualsAsString(object objA, object objB) {
			string strA = null;
			string strB = null;
			if (objA is string) {
				strA = (string) objA;
			} else if (objA != null) {
				strA = objA.ToString();
			}
			if (objB is string) {
				strB = (string) objB;
			} else if (objB != null) {
				strB = objB.ToString();
			}
			// Calls the string overload below, so the rule that empty and null are equal applies
			// here too.
			return Equals(strA, strB);
		}

        /// <summary>
        /// Does a safe equals comparison of two strings.
        /// </summary>
        /// <param name="stringA">the first string</param>
        /// <param name="stringB">the second string</param>
        /// <returns>true if both strings are null or both strings
        /// are equal</returns>
        public static bool Equals(string stringA, string stringB) {
            // Null and "" are treated as the same value, so Equals(null, "") returns true.
            if (IsEmpty(stringA) && IsEmpty(stringB)) {
                return true;
            }
            
            // if either of them are null, but not both
            if (IsEmpty(stringA) || IsEmpty(stringB)) {
                return false;
            }
            
            // Ordinal, case-sensitive comparison.
            return stringA.Equals(stringB);
        }

        /// <summary>
        /// Similar to Equals() except that it first trims the strings.
        /// </summary>
        /// <param name="stringA">the first string</param>
        /// <param name="stringB">the second string</param>
        /// <returns>true if the strings are the same when trimmed</returns>
        public static bool EqualsTrim(this string stringA, string stringB) {
            // A whitespace-only string is not empty here, so "  " and null compare as unequal even
            // though both trim to nothing.
            if (IsEmpty(stringA) && IsEmpty(stringB)) {
                return true;
            }
            
            // if either of them are null, but not both
            if (IsEmpty(stringA) || IsEmpty(stringB)) {
                return false;
            }
            
            return stringA.Trim().Equals(stringB.Trim());
        }
        
        /// <summary>
        /// Do a case-insensitive check if a and b are the same.
        /// </summary>
        /// <param name="a">the first string</param>
        /// <param name="b">the second string</param>
        /// <returns>true if they are the same</returns>
        public static bool EqualsIgnoreCase(this string a, string b) {
            if (IsEmpty(a) && IsEmpty(b)) {
                return true;
            }
            
            // if either of them are null, but not both
            if (IsEmpty(a) || IsEmpty(b)) {
                return false;
            }
            
            // Uses the current culture, so the result can differ by machine locale for letters
            // such as the Turkish dotted i.
            return a.Equals(b, StringComparison.CurrentCultureIgnoreCase);
        }
       
        /// <summary>
        /// Does a check if a is null or blank.
        /// </summary>
        /// <param name="a">the first string</param>
        /// <returns>true if a is null or blank</returns>
        public static bool IsEmpty(this string a) {
            return string.IsNullOrEmpty(a);
        }

        /// <summary>
        /// Does a check if a is not null and is not blank.
        /// </summary>
        /// <param name="a">the first string</param>
        /// <returns>true if a is not null and not blank</returns>
        public static bool IsNotEmpty(this string a) {
            return !string.IsNullOrEmpty(a);
        }

		/// <summary>
		/// Checks if a a string is not null, not blank, and not whitespace.
		/// </summary>
		/// <param name="a">the first string</param>
		/// <returns>true if a holds anything other than whitespace</returns>
		public static bool IsNotBlank(this string a) {
			// Only CR, LF, tab and the plain space are removed, so a string of other whitespace
			// such as NBSP still counts as not blank.
			if (IsEmpty(a)) {
				return false;
			}

			// Get rid of whitespace
			a = a.Replace("\r", "");
			a = a.Replace("\n", "");
			a = a.Replace("\t", "");
			a = a.Replace(" ", "");

			return IsNotEmpty(a);
		}

		/// <summary>
		/// Returns nullableValue unless it is null or blank, in which
		/// case defaultValue is returned.
		/// </summary>
		/// <param name="nullableValue">the value that could possibly be null</param>
		/// <param name="defaultValue">the default value if the nullableValue is null</param>
		/// <returns>nullableValue if it is not null, otherwise defaultValue is returned</returns>
		public static string NVL(string nullableValue, string defaultValue) {
			// An empty string is replaced as well as null; NVL("", "x") returns "x".
			if (!String.IsNullOrEmpty(nullableValue)) {
				return nullableValue;
			}
			return defaultValue;
		}

		/// <summary>
		/// Does a check if testValue is "nullIfValue" and if it is, then
		/// returns null.  This is useful if you need to clear a value
		/// by inputting a certain string.
		/// </summary>
		/// <param name="testValue">the value being tested</param>
		/// <param name="nullIfValue">the value to turn into null if
		/// testValue is the same as this</param>
		/// <returns>the testValue or null</returns>
		public static string NullIf(string testValue, string nullIfValue) {
			// Because of the loose Equals, NullIf("", null) and NullIf(null, "") both return null.
			if (!StringUtils.Equals(testValue, nullIfValue)) {
				return testValue;
			}
			return null;
		}

		/// <summary>
		/// Checks if the specified string starts with the specified (case-sensitive) prefix.
		/// The comparison will not explode if either args are null.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="prefix">the prefix to search for</param>
		/// <returns>true if str starts with prefix, false otherwise.</returns>
		public static bool StartsWith(string str, string prefix) {
			return StartsWithInternal(str, prefix, false);
		}

		/// <summary>
		/// Checks if the specified str starts with the specified (case-insensitive) prefix.
		/// The comparison will not explode if either args are null.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="prefix">the prefix to search for</param>
		/// <returns>true if s starts with prefix, false otherwise.</returns>
		public static bool StartsWithIgnoreCase(this string str, string prefix) {
			return StartsWithInternal(str, prefix, true);
		}

		/// <summary>
		/// An internal function used to make StartsWithIgnoreCase() and StartsWith()
		/// both work the same way.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="prefix">the prefix to search for</param>
		/// <param name="ignoreCase">true to ignore case, false if case is relevant</param>
		/// <returns>true if str starts with prefix, false otherwise.</returns>
		private static bool StartsWithInternal(string str, string prefix, bool ignoreCase) {
			// Two empty inputs count as a match, but a non-empty string never starts with an empty
			// prefix, unlike String.StartsWith.
			bool strEmpty = IsEmpty(str);
			bool preEmpty = IsEmpty(prefix);
			if (strEmpty && preEmpty) {
				return true;
			}
			if (strEmpty || preEmpty) {
				return false;
			}
			// Uses culture-sensitive comparison, not ordinal.
			return str.StartsWith(prefix, ignoreCase ? StringComparison.CurrentCultureIgnoreCase
				: StringComparison.CurrentCulture);
		}

		/// <summary>
		/// Checks if the specified str ends with the specified (case-sensitive) suffix.
		/// The comparison will not explode if either args are null.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="suffix">the suffix to search for</param>
		/// <returns>true if s ends with suffix, false otherwise.</returns>
		public static bool EndsWith(string str, string suffix) {
			return EndsWithInternal(str, suffix, false);
		}

		/// <summary>
		/// Checks if the specified str ends with the specified (case-insensitive) suffix.
		/// The comparison will not explode if either args are null.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="suffix">the suffix to search for</param>
		/// <returns>true if s ends with suffix, false otherwise.</returns>
		public static bool EndsWithIgnoreCase(this string str, string suffix) {
			return EndsWithInternal(str, suffix, true);
		}

		/// <summary>
		/// An internal function used to make EndsWithIgnoreCase() and EndsWith()
		/// both work the same way.
		/// </summary>
		/// <param name="str">the string to check</param>
		/// <param name="suffix">the suffix to search for</param>
		/// <param name="ignoreCase">true to ignore case, false if case is relevant</param>
		/// <returns>true if str ends with suffix, false otherwise.</returns>
		private static bool EndsWithInternal(string str, string suffix, bool ignoreCase) {
			// Same empty-input rules as StartsWithInternal: both empty is true, exactly one empty
			// is false.
			bool strEmpty = IsEmpty(str);
			bool sufEmpty = IsEmpty(suffix);
			if (strEmpty && sufEmpty) {
				return true;
			}
			if (strEmpty || sufEmpty) {
				return false;
			}
			return str.EndsWith(suffix, ignoreCase ? StringComparison.CurrentCultureIgnoreCase
				: StringComparison.CurrentCulture);
		}

		/// <summary>
		/// Finds the first occurrence of separator and returns everything
		/// after the first occurrence of separator.
		/// </summary>
		/// <param name="str">the string to search</param>
		/// <param name="separator">the separator to look for</param>
		/// <returns>everything after the first occurrence of separator</returns>
		public static string SubstringAfterIgnoreCase(this string str, string separator) {
			// Returns null both for empty input and when the separator is missing, so callers that
			// chain on the result must check for null.
			bool strEmpty = IsEmpty(str);
			bool sepEmpty = IsEmpty(separator);
			if (strEmpty || sepEmpty) {
				return null;
			}
			// Uses the invariant culture, unlike the current-culture comparisons elsewhere in this
			// class. For example, ("a-b-c", "-") gives "b-c".
			int startOfSep = str.IndexOf(separator, StringComparison.InvariantCultureIgnoreCase);
			if (startOfSep < 0) {
				return null;
			}
			return str.Substring(startOfSep + separator.Length);
		}

		/// <summary>
		/// Finds the first occurrence of separator and returns everything
		/// before the first occurrence of separator.
		/// </summary>
		/// <param name="str">the string to search</param>
		/// <param name="separator">the separator to look for</param>
		/// <returns>everything before the first occurrence of separator</returns>
		public static string SubstringBeforeIgnoreCase(this string str, string separator) {
			bool strEmpty = IsEmpty(str);
			bool sepEmpty = IsEmpty(separator);
			if (strEmpty || sepEmpty) {
				return null;
			}
			int startOfSep = str.IndexOf(separator, StringComparison.InvariantCultureIgnoreCase);
			// Differs from the After variants: a missing separator returns the whole string, not
			// null.
			if (startOfSep < 0) {
				return str;
			}
			return str.Substring(0, startOfSep);
		}

		/// <summary>
		/// Finds the last occurrence of separator and returns everything
		/// after the last occurrence of separator.
		/// </summary>
		/// <param name="str">the string to search</param>
		/// <param name="separator">the separator to look for</param>
		/// <returns>everything after the last occurrence of separator</returns>
		public static string SubstringAfterLastIgnoreCase(this string str, string separator) {
			bool strEmpty = IsEmpty(str);
			bool sepEmpty = IsEmpty(separator);
			if (strEmpty || sepEmpty) {
				return null;
			}
			// The last occurrence is taken, so ("C:\\x\\y.log", "\\") gives "y.log".
			int startOfSep = str.LastIndexOf(separator, StringComparison.InvariantCultureIgnoreCase);
			if (startOfSep < 0) {
				return null;
			}
			return str.Substring(startOfSep + separator.Length);
		}

		/// <summary>
		/// Gets a null-safe trimmed version of str
		/// </summary>
		/// <param name="str">the string to trim</param>
		/// <returns>a trimmed version of str or null if str is blank or null</returns>
		public static string Trim(string str) {
			// Empty input gives null rather than "", and a whitespace-only string trims to "".
			if (IsEmpty(str)) {
				return null;
			}
			return str.Trim();
		}

		/// <summary>
		/// Checks if the specified str contains searchFor when compared with the current culture's case-sensitive
		/// comparison operation.
		/// </summary>
		/// <param name="str">the source string</param>
		/// <param name="searchFor">the value to seek within the source string</param>
		/// <returns>true if str contains searchFor, false otherwise</returns>
		public static bool Contains(string str, string searchFor) {
			if (IsEmpty(str)) {
				return false;
			}
			// A null searchFor makes String.Contains throw; an empty one always matches.
			return str.Contains(searchFor);
		}

		/// <summary>
		/// Checks if the specified str contains searchFor when compared with the current culture's case-insensitive
		/// comparison operation.
		/// </summary>
		/// <param name="str">the source string</param>
		/// <param name="searchFor">the value to seek within the source string</param>
		/// <returns>true if source contains compareTo, false otherwise</returns>
		public static bool ContainsIgnoreCase(this string str, string searchFor) {
			if (IsEmpty(str)) {
				return false;
			}
			// A null searchFor throws here as well.
			return str.IndexOf(searchFor, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}

		/// <summary>
		/// Cleans multiple occurrences of whitespace such as tabs, newlines
		/// and NBSP into single spaces.
		/// </summary>
		/// <param name="str">the string to clean</param>
		/// <returns>a trimmed version of str with its whitespace collapsed</returns>
		public static string CleanWhitespace(this string str) {
			// A null str throws here. Leading and trailing whitespace vanish because empty pieces
			// are dropped: " a\t\tb " gives "a b".
			string[] parts = str.Split(new char[] {' ', '\n', '\r', '\t', '\u00A0'}, StringSplitOptions.RemoveEmptyEntries);
			return String.Join(" ", parts);
		}

	}

}
