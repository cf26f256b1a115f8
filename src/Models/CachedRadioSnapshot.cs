/*
 * Immutable record of one radio revision: cached music and announcement lists plus announcement
 * interval.
 */
namespace SelriRix.Radio.Models;

public sealed record CachedRadioSnapshot(
    int Revision,
    DateTimeOffset ActivatedAt,
    int AnnouncementIntervalSeconds,
    IReadOnlyList<CachedAudioItem> MusicItems,
    IReadOnlyList<CachedAudioItem> AnnouncementItems,
    int? BranchId = null);
