/*
 * Progress sink whose title, message and value are write-only, released by Dispose.
 */
using System;

namespace LiveryLink.Common {
	public interface INotifierProgress : IDisposable {

		string Title { set; }

		string Message { set; }

		double Value { set; }

	}
}
