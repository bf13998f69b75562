/*
 * Chooses whether only specified modules or all modules are targeted.
 */
namespace LiveryLink.Core;

public enum MultiModuleStrategy
{
	Specified,
	All
}
