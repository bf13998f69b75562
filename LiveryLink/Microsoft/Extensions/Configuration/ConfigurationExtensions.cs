/*
 * Adds the JSON settings that are embedded in the assembly to a configuration builder, then
 * optionally layers an environment-specific file over them. Keys in the later source override the
 * same keys in the base, so with LIVERYLINK_ENVIRONMENT set to Development,
 * "LiveryLink.appsettings.Development.json" overrides values from "LiveryLink.appsettings.json".
 * If the variable is set but no matching resource exists, an InvalidConfigurationException is
 * thrown.
 */
using System.Reflection;
using LiveryLink;
using LiveryLink.Common.Exceptions;

namespace Microsoft.Extensions.Configuration;

public static class ConfigurationExtensions {
    public static ConfigurationBuilder AddAppSettings(this ConfigurationBuilder builder) {
        var assembly = Assembly.GetExecutingAssembly();
        using var defaultStream = assembly.GetManifestResourceStream("LiveryLink.appsettings.json") ?? throw new InvalidConfigurationException("Could not load application settings!");
        // The resource stream is disposed when this method returns, but the JSON is only read when
        // Build is called, so its contents are first copied into a separate memory stream.
        var memory = new NeverClosingMemoryStream();
        defaultStream.CopyTo(memory);
        // Rewinds the copy so it is read from its first byte.
        memory.Position = 0;
        builder.AddJsonStream(memory);

        var environment = Environment.GetEnvironmentVariable("LIVERYLINK_ENVIRONMENT");
        if (environment is not null) {
            using var stream = assembly.GetManifestResourceStream($"LiveryLink.appsettings.{environment}.json") ?? throw new InvalidConfigurationException("Could not load application settings!");
            memory = new NeverClosingMemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            builder.AddJsonStream(memory);
        }

        return builder;
    }
}
