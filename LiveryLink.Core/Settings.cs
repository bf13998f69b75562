/*
 * Static access point for application settings held by one ISettings<AppSettings> set through
 * Configure. Before that call Instance throws, the query members return false and Save does
 * nothing; a later Configure replaces the earlier one.
 */
namespace LiveryLink.Core;

using LiveryLink.Common.Config;

public static class Settings
{
    private static ISettings<AppSettings>? _settings;

    public static bool IsConfigured => _settings is not null;

    public static AppSettings Instance => _settings?.Instance ?? throw new InvalidOperationException("AppSettings not yet configured!");

    public static void Configure(ISettings<AppSettings> settings) => _settings = settings;

    public static bool IsFirstRun => _settings?.IsFirstRun == true;

    public static bool HasUpdateFailed(Version currentAppVersion) => _settings?.HasUpdateFailed(currentAppVersion) == true;

    public static bool IsOldVersion(Version currentAppVersion) => _settings?.IsOldVersion(currentAppVersion) == true;

    public static void Save(Version? version = null) => _settings?.Save(version);
}
