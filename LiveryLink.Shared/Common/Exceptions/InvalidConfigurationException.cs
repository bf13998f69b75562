/*
 * An exception type derived from LiveryLinkException with no behaviour of its own; each
 * constructor passes its message and inner exception straight to the base.
 */
using System;

namespace LiveryLink.Common.Exceptions;

public class InvalidConfigurationException : LiveryLinkException
{
    public InvalidConfigurationException()
    {
    }

    public InvalidConfigurationException(string? message) : base(message)
    {
    }

    public InvalidConfigurationException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
