// Stand-in for the Sentry.Serilog package (no registry here serves it): a Serilog sink that hands
// events at or above MinimumEventLevel to SentrySdk as events, and those at or above
// MinimumBreadcrumbLevel as breadcrumbs.
using Sentry;
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions
    {
        public string? Dsn { get; set; }
        public string? Environment { get; set; }
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
    }

    public class SentrySink : ILogEventSink
    {
        private readonly SentrySerilogOptions _options;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            // The sink can start Sentry itself when the app has not.
            if (!SentrySdk.IsEnabled && !string.IsNullOrEmpty(options.Dsn))
            {
                SentrySdk.Init(o =>
                {
                    o.Dsn = options.Dsn;
                    o.Environment = options.Environment;
                });
            }
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                // Only the rendered message, level and exception reach Sentry; the Sentry.Serilog
                // package also attaches the log event's properties, which this stub drops.
                SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception)
                {
                    Message = message,
                    Level = logEvent.Level switch
                    {
                        LogEventLevel.Fatal => SentryLevel.Fatal,
                        LogEventLevel.Error => SentryLevel.Error,
                        LogEventLevel.Warning => SentryLevel.Warning,
                        LogEventLevel.Information => SentryLevel.Info,
                        _ => SentryLevel.Debug,
                    },
                });
            }
            else if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, level: logEvent.Level switch
                {
                    LogEventLevel.Error or LogEventLevel.Fatal => BreadcrumbLevel.Error,
                    LogEventLevel.Warning => BreadcrumbLevel.Warning,
                    LogEventLevel.Information => BreadcrumbLevel.Info,
                    _ => BreadcrumbLevel.Debug,
                });
            }
        }
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return sinkConfiguration.Sink(new SentrySink(options));
        }
    }
}
