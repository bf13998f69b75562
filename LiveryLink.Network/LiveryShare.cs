/*
 * Describes one shared livery; equality and hashing use only its identifying fields, so two shares
 * that differ only in source, size, counts, reshare flag or tracing state compare equal.
 */
using System.Text.Json.Serialization;
using Sentry;

namespace LiveryLink.Network;

public sealed record LiveryShare
{
    public LiverySource Source { get; set; }
    public int? Id { get; set; }
    public string? FileId { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    public uint? SizeOnDisk { get; set; }
    public bool IsReshare { get; set; }
    public int? LiveryCount { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Both JsonIgnore properties are skipped by System.Text.Json, so the Sentry transaction and
    /// IsNew stay local to the process.
    /// </summary>
    [JsonIgnore] public ITransactionTracer? ClientTransaction { get; set; }
    [JsonIgnore] public bool? IsNew { get; set; }

    /// <summary>
    /// Hashes the same six fields that Equals compares, so equal shares always produce equal hash
    /// codes.
    /// </summary>
    public override int GetHashCode()
        => (Id, FileId, Name, Unit, DownloadUrl, Version).GetHashCode();

    public bool Equals(LiveryShare? other)
        => other is not null
           && (ReferenceEquals(this, other)
               || (other.Id == Id
                   && other.FileId == FileId
                   && other.Name == Name
                   && other.Unit == Unit
                   && other.DownloadUrl == DownloadUrl
                   && other.Version == Version));
}
