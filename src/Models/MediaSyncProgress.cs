/*
 * Records reporting sync counts while downloading, and the resulting snapshot with its failed-item
 * count.
 */
namespace SelriRix.Radio.Models;

public sealed record MediaSyncProgress(
    int ReadyMusic,
    int TotalMusic,
    int ReadyAnnouncements,
    int TotalAnnouncements,
    string DownloadingItem,
    int FailedItems);

public sealed record MediaSyncResult(CachedRadioSnapshot Snapshot, int FailedItems);
