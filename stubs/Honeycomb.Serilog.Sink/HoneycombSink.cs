// Stand-in for the Honeycomb.Serilog.Sink package (no registry here serves it): sends batches of
// Serilog events as JSON to the Honeycomb batch endpoint of a dataset, with the API key. Without a
// key nothing is sent.
using System.Net.Http.Json;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Honeycomb.Serilog.Sink;

public class HoneycombSink : IBatchedLogEventSink
{
    private readonly HttpClient _httpClient;
    private readonly string _dataset;
    private readonly string _apiKey;

    public HoneycombSink(string dataset, string apiKey, string apiEndpoint)
    {
        _httpClient = new HttpClient { BaseAddress = new Uri(apiEndpoint) };
        _dataset = dataset;
        _apiKey = apiKey;
    }

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        if (string.IsNullOrEmpty(_apiKey)) return;

        var events = batch.Select(e => new
        {
            time = e.Timestamp.UtcDateTime.ToString("O"),
            // The sink's keys replace event properties of the same name (the app adds "message").
            data = new Dictionary<string, object?>(e.Properties
                .Select(p => KeyValuePair.Create(p.Key, p.Value is ScalarValue s ? s.Value : (object?)p.Value.ToString())))
            {
                ["level"] = e.Level.ToString(),
                ["message"] = e.RenderMessage(),
                ["exception"] = e.Exception?.ToString(),
            },
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, $"1/batch/{Uri.EscapeDataString(_dataset)}")
        {
            Content = JsonContent.Create(events),
        };
        request.Headers.Add("X-Honeycomb-Team", _apiKey);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
}

public static class HoneycombSinkExtensions
{
    public static LoggerConfiguration HoneycombSink(this LoggerSinkConfiguration sinkConfiguration, string dataset, string apiKey, string apiEndpoint = "https://api.honeycomb.io/")
        => sinkConfiguration.Sink(new HoneycombSink(dataset, apiKey, apiEndpoint), new BatchingOptions());
}
