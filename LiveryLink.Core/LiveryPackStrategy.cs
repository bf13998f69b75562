/*
 * Chooses how livery packs are handled: none, only specified ones, or all.
 */
namespace LiveryLink.Core;

public enum LiveryPackStrategy
{
	None,
	Specified,
	All
}
