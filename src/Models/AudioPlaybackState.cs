/*
 * Immutable snapshot of a track's name, category, pause flag and announcement countdown.
 */
namespace SelriRix.Radio.Models;

public sealed record AudioPlaybackState(
    string Name,
    string Category,
    bool IsPaused,
    int SongsUntilAnnouncement);
