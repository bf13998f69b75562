/*
 * An exception derived from LiveryLinkException that adds no state; its constructors pass the
 * message and inner exception through to the base.
 */
using System;

namespace LiveryLink.Common.Exceptions;

public class InvalidUrlException : LiveryLinkException
{
    public InvalidUrlException()
    {
    }

    public InvalidUrlException(string? message) : base(message)
    {
    }

    public InvalidUrlException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
