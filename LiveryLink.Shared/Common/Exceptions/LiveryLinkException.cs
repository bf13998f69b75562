/*
 * Abstract base for the application's exceptions, so one catch handles them all; protected
 * constructors allow only derived types to create it.
 */
using System;

namespace LiveryLink.Common.Exceptions;

public abstract class LiveryLinkException : Exception
{
    protected LiveryLinkException()
    {
    }

    protected LiveryLinkException(string? message) : base(message)
    {
    }

    protected LiveryLinkException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
