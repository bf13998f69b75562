namespace LiveryLink.Core;

/// <summary>
/// The clock the installer and the thumbnail downloader stamp install dates with.
/// </summary>
public static class DateTimeProvider
{
    public static DateTime LocalNow => DateTime.Now;
}
