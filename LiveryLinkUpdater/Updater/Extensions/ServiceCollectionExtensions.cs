/*
 * Registers the application settings as a singleton backed by config.json; the instance is created
 * here, at registration, not on first resolve.
 */
using LiveryLink.Common.Config;
using LiveryLink.Core;
using Microsoft.Extensions.DependencyInjection;

namespace LiveryLink.Updater.Extensions;

internal static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAppSettings(this IServiceCollection services)
    {
        services.AddSingleton<ISettings<AppSettings>>(new FileSettings<AppSettings>("config.json"));
        return services;
    }
}
