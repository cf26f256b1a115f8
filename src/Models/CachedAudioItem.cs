/*
 * Immutable record of one cached audio file: source URL, local path, optional metadata.
 */
namespace SelriRix.Radio.Models;

public sealed record CachedAudioItem(
    int Id,
    string Category,
    string Name,
    string SourceUrl,
    string LocalPath,
    long? DurationMs,
    int? Order,
    long? FileSizeBytes = null);
