/*
 * Process access rights as combinable flags; 0x1000 is Windows' limited-query right.
 */
using System;

namespace LiveryLink.Common {

	[Flags]
	public enum ProcessAccessFlags : uint {
		PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
	}
}
