/*
 * Compares strings ordinally, ignoring case, for use as a set or dictionary comparer.
 */
using System;
using System.Collections.Generic;

namespace LiveryLink.Core {

	public class CaseInsensitiveIEqualityComparer : IEqualityComparer<string> {

		public bool Equals(string x, string y) {
				// A null x is never equal, not even to a null y.
				return x?.Equals(y, StringComparison.OrdinalIgnoreCase) ?? false;
		}

		public int GetHashCode(string obj) {
			return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
		}
	}
}
