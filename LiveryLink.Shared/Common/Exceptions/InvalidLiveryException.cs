/*
 * An exception for archives without usable liveries, with two fixed messages chosen by a flag and
 * two constructors that take a custom message.
 */
using System;

namespace LiveryLink.Common.Exceptions;

public class InvalidLiveryException : LiveryLinkException
{
    private static readonly string _defaultMessage = $"There were no liveries found in the archive. Each livery must have a description.lua file!";
    private static readonly string _nestedArchivesMessage = $"Nested archives were detected in this archive.{Environment.NewLine}Enable \"Install from Nested Archives\" to install these liveries.";

    /// <summary>
    /// A call with no arguments binds here with the flag false and gets the description.lua
    /// message; passing true gives the two-line nested-archives message instead.
    /// </summary>
    public InvalidLiveryException(bool shouldMentionNestedLiveries = false) : base(shouldMentionNestedLiveries ? _nestedArchivesMessage : _defaultMessage)
    {

    }
    public InvalidLiveryException(string? message) : base(message)
    {
    }

    public InvalidLiveryException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
