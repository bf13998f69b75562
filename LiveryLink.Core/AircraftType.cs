/*
 * Lists the two aircraft categories the code distinguishes: fixed-wing and rotary.
 */
namespace LiveryLink.Core;

public enum AircraftType
{
	FixedWing,
	Rotary
}
