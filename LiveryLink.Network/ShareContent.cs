/*
 * Pairs a sender with the liveries it shares, defaulting to an empty array.
 */
namespace LiveryLink.Network;

public class ShareContent
{
    public string? Sender { get; set; }
    public LiveryShare[] Liveries { get; set; } = Array.Empty<LiveryShare>();
}
