/*
 * Carries a pilot's optional id and plain and anonymised callsigns.
 */
namespace LiveryLink.Core.UserData;

public record PilotDetails
{
    public Guid? Guid { get; init; }

    public string Callsign { get; set; }

    public string CallsignAnonymised { get; init; }
}
