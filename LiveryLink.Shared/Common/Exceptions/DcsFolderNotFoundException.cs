/*
 * An exception type derived from LiveryLinkException that carries no logic; its constructors pass
 * an optional message and inner exception to the base.
 */
using System;

namespace LiveryLink.Common.Exceptions;

public class DcsFolderNotFoundException : LiveryLinkException
{
    public DcsFolderNotFoundException()
    {
    }

    public DcsFolderNotFoundException(string? message) : base(message)
    {
    }

    public DcsFolderNotFoundException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
