/*
 * Selects livery tagging: simple, by coalition, or no tagging.
 */
namespace LiveryLink.Core;

public enum TagLiveries
{
	Simple,
	ByCoalition,
	None
}
