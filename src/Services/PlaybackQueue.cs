/*
 * Hands out music and announcements in round-robin order from the latest snapshot. Each list has
 * its own cursor, and one lock guards both lists and both cursors. Update swaps in new lists and
 * moves each cursor so playback continues from the same place instead of starting over.
 */
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

public sealed class PlaybackQueue
{
    private readonly object _gate = new();
    private IReadOnlyList<CachedAudioItem> _music = Array.Empty<CachedAudioItem>();
    private IReadOnlyList<CachedAudioItem> _announcements = Array.Empty<CachedAudioItem>();
    /// <summary>
    /// Holds the position of the next item to return, not the last one returned; 0 means start from
    /// the top.
    /// </summary>
    private int _musicIndex;
    private int _announcementIndex;

    public bool HasAnnouncements { get { lock (_gate) return _announcements.Count > 0; } }

    public void Update(CachedRadioSnapshot snapshot)
    {
        lock (_gate)
        {
            _musicIndex = UpdatedIndex(_music, snapshot.MusicItems, _musicIndex);
            _announcementIndex = UpdatedIndex(_announcements, snapshot.AnnouncementItems, _announcementIndex);
            _music = snapshot.MusicItems;
            _announcements = snapshot.AnnouncementItems;
        }
    }
    public CachedAudioItem? NextMusic() { lock (_gate) return Next(_music, ref _musicIndex); }
    public CachedAudioItem? NextAnnouncement() { lock (_gate) return Next(_announcements, ref _announcementIndex); }
    public void Clear() { lock (_gate) { _music = _announcements = Array.Empty<CachedAudioItem>(); _musicIndex = _announcementIndex = 0; } }

    private static CachedAudioItem? Next(IReadOnlyList<CachedAudioItem> items, ref int index)
    {
        if (items.Count == 0) return null;
        // The modulo keeps a stale cursor in range: with 3 items, an index of 3 returns item 0 and
        // stores 1, and an index of 5 returns item 2.
        var safe = index % items.Count;
        index = safe + 1;
        return items[safe];
    }

    private static int UpdatedIndex(IReadOnlyList<CachedAudioItem> current, IReadOnlyList<CachedAudioItem> next, int index)
    {
        // With no previous list, an empty new list or nothing played yet, the cursor resets to the
        // first item.
        if (current.Count == 0 || next.Count == 0 || index == 0)
            return 0;

        // index points to the next item after the last one returned. Preserve
        // that song when it still exists in the refreshed schedule; otherwise
        // step to the corresponding replacement instead of jumping to the start.
        var lastPath = current[(index - 1) % current.Count].LocalPath;
        // For example, current [A,B,C] with index 2 means B was last returned. If the new list is
        // [X,B,Y], the result is 2 and Y plays next; if B is gone but C sits at 0, the result is 0
        // so C plays next. A result equal to the new count wraps to 0 in Next.
        var nextPath = current[index % current.Count].LocalPath;
        for (var i = 0; i < next.Count; i++)
        {
            if (string.Equals(next[i].LocalPath, lastPath, StringComparison.OrdinalIgnoreCase))
                return i + 1;
        }
        for (var i = 0; i < next.Count; i++)
        {
            if (string.Equals(next[i].LocalPath, nextPath, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return 0;
    }
}
