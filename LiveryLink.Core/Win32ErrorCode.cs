/*
 * Holds the Windows access-denied error with its system error code 5.
 */
namespace LiveryLink.Core;

internal enum Win32ErrorCode
{
	ERROR_ACCESS_DENIED = 5
}
