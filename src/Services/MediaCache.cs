/*
 * Downloads the audio items of a playback schedule into a cache directory, builds a versioned
 * snapshot from them, persists it, and deletes cache files that nothing still references.
 * PrepareAsync downloads and returns a snapshot without saving it; ActivateAsync then writes it
 * and prunes the directory, so the two are meant to run in that order. Files in the active
 * snapshot, its ".bak" copy, the set recorded by SetPlayingSnapshot and the files touched by the
 * latest preparation are kept. One semaphore serializes preparing, activating and clearing.
 */
using SelriRix.Radio.Models;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SelriRix.Radio.Services;

public sealed class MediaCache
{
    private readonly AppPaths _paths;
    private readonly RadioApiClient _apiClient;
    /// <summary>
    /// Admits one caller at a time into PrepareAsync, ActivateAsync and ClearInactiveAsync.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    /// <summary>
    /// Full paths of the files that the current preparation resolved or downloaded, so a concurrent
    /// prune keeps them.
    /// </summary>
    private readonly HashSet<string> _preparedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole by SetPlayingSnapshot rather than mutated, and read by both cleanup
    /// paths.
    /// </summary>
    private HashSet<string> _playingPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps full paths to the items stored in the main snapshot file so that a reused cache file
    /// can be checked against its recorded size.
    /// </summary>
    private Dictionary<string, CachedAudioItem> _knownItems = new(StringComparer.OrdinalIgnoreCase);

    public MediaCache(AppPaths paths, RadioApiClient apiClient)
    {
        _paths = paths;
        _apiClient = apiClient;
    }

    /// <summary>
    /// The optional current item is added so that a file still playing survives cleanup even if it
    /// is not in the snapshot.
    /// </summary>
    public void SetPlayingSnapshot(CachedRadioSnapshot? snapshot, string? currentItemPath = null)
    {
        var paths = SnapshotPaths(snapshot);
        if (currentItemPath != null) paths.Add(Path.GetFullPath(currentItemPath));
        _playingPaths = paths;
    }

    private static HashSet<string> SnapshotPaths(CachedRadioSnapshot? snapshot)
    {
        return (snapshot?.MusicItems ?? Array.Empty<CachedAudioItem>())
            .Concat(snapshot?.AnnouncementItems ?? Array.Empty<CachedAudioItem>())
            .Select(item => Path.GetFullPath(item.LocalPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<CachedRadioSnapshot?> LoadActiveAsync(CancellationToken cancellationToken = default)
    {
        // Tries the main file first, then the ".bak" file, and returns the first one that still
        // has at least one usable music file.
        foreach (var path in new[] { _paths.Snapshot, _paths.Snapshot + ".bak" })
        {
            var snapshot = await AtomicJsonStore.ReadAsync<CachedRadioSnapshot>(path, cancellationToken);
            if (snapshot?.MusicItems is null || snapshot.AnnouncementItems is null) continue;

            var music = snapshot.MusicItems.Where(IsUsable).ToArray();
            if (music.Length == 0) continue;
            return snapshot with
            {
                MusicItems = music,
                AnnouncementItems = snapshot.AnnouncementItems.Where(IsUsable).ToArray()
            };
        }
        return null;
    }

    /// <summary>
    /// A file is usable only if its full path lies inside the cache directory, it exists, it is not
    /// empty, and it matches the recorded size when one is present. Invalid paths and I/O or access
    /// errors count as unusable.
    /// </summary>
    private bool IsUsable(CachedAudioItem item)
    {
        try
        {
            var full = Path.GetFullPath(item.LocalPath);
            return full.StartsWith(_paths.Cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                   File.Exists(item.LocalPath) && new FileInfo(item.LocalPath).Length > 0 &&
                   (item.FileSizeBytes is null || new FileInfo(item.LocalPath).Length == item.FileSizeBytes);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public async Task<CachedRadioSnapshot> PrepareAsync(RadioPlayback playback, CancellationToken cancellationToken)
    {
        await _cacheLock.WaitAsync(cancellationToken);
        _preparedPaths.Clear();
        try
        {
            var current = await LoadActiveAsync(cancellationToken);
            var stored = await AtomicJsonStore.ReadAsync<CachedRadioSnapshot>(_paths.Snapshot, cancellationToken);
            // Built from the raw main file, not the filtered active snapshot; when the same path
            // appears more than once, the first entry wins.
            _knownItems = (stored?.MusicItems ?? Array.Empty<CachedAudioItem>())
                .Concat(stored?.AnnouncementItems ?? Array.Empty<CachedAudioItem>())
                .GroupBy(item => Path.GetFullPath(item.LocalPath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var music = await CacheItemsAsync(playback.MusicItems, cancellationToken);
            var announcements = await CacheItemsAsync(playback.AnnouncementItems, cancellationToken);
            // Failing here leaves the saved snapshot untouched, because nothing has been written
            // yet.
            if (music.Count == 0) throw new InvalidOperationException("Sunucudan çalınabilir müzik alınamadı; mevcut yayın korunuyor.");
            // The revision is the active revision plus one, or 1 with no active snapshot. The
            // announcement interval is at least 30 seconds, so 10 becomes 30 and 45 stays 45.
            return new CachedRadioSnapshot((current?.Revision ?? 0) + 1, DateTimeOffset.UtcNow,
                Math.Max(30, playback.AnnouncementIntervalSeconds), music, announcements, playback.Branch?.Id);
        }
        catch
        {
            _preparedPaths.Clear();
            throw;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    public async Task ActivateAsync(CachedRadioSnapshot snapshot, CancellationToken cancellationToken)
    {
        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // Prepared paths are cleared only after the new snapshot is saved, because the files
            // they name are now covered by that snapshot.
            await AtomicJsonStore.WriteAsync(_paths.Snapshot, snapshot, cancellationToken);
            _preparedPaths.Clear();
            var backup = await AtomicJsonStore.ReadAsync<CachedRadioSnapshot>(_paths.Snapshot + ".bak", cancellationToken);
            DeleteUnusedFiles(snapshot, backup);
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private async Task<IReadOnlyList<CachedAudioItem>> CacheItemsAsync(IReadOnlyList<RemoteAudioItem> items, CancellationToken cancellationToken)
    {
        var cached = new List<CachedAudioItem>();
        foreach (var item in OrderedItems(items))
            cached.Add(await CacheItemAsync(item, cancellationToken));
        return cached;
    }

    private static IOrderedEnumerable<RemoteAudioItem> OrderedItems(IReadOnlyList<RemoteAudioItem> items)
        => items.OrderBy(item => item.Order ?? int.MaxValue).ThenBy(item => item.Id);

    private string CachePath(RemoteAudioItem item)
    {
        // Hashing the category, id and URL without its query string gives a fixed 64-character
        // lowercase hex name, so the same item reuses one file across refreshes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{item.Category}:{item.Id}:{StableUrl(item.Url)}"))).ToLowerInvariant();
        return Path.Combine(_paths.Cache, hash + GetExtension(item.Url));
    }

    private CachedAudioItem? ReadCachedItem(RemoteAudioItem item, string path)
    {
        if (!File.Exists(path)) return null;
        var size = new FileInfo(path).Length;
        // A file is rejected when it is empty or when its size differs from the size recorded for
        // that path, and it is then downloaded again.
        if (size == 0 || (_knownItems.TryGetValue(Path.GetFullPath(path), out var known)
            && known.FileSizeBytes is { } expected && size != expected)) return null;
        return new CachedAudioItem(item.Id, item.Category, item.Name, item.Url, path, item.DurationMs, item.Order, size);
    }

    private async Task<CachedAudioItem> CacheItemAsync(RemoteAudioItem item, CancellationToken cancellationToken)
    {
        var path = CachePath(item);
        // Registered before the existence check, so the file is protected from pruning whether it
        // is reused or downloaded.
        _preparedPaths.Add(Path.GetFullPath(path));
        if (ReadCachedItem(item, path) is { } cached) return cached;

        var temporaryPath = path + ".part";
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(_paths.Cache)!);
            // 100 × 1024 × 1024 is 104,857,600 bytes of free space required on the cache drive.
            if (drive.AvailableFreeSpace < 100L * 1024 * 1024)
                throw new IOException("Medya indirmek için en az 100 MB boş disk alanı gerekli; mevcut yayın korunuyor.");
            await _apiClient.DownloadAsync(item.Url, temporaryPath, cancellationToken);
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                throw new InvalidDataException("Boş medya dosyası: " + item.Name);
            // Cancellation is checked before the move so that a cancelled preparation never
            // replaces the existing file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the ".part" file no longer exists; this only removes partial
            // downloads left by a failure.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        return new CachedAudioItem(item.Id, item.Category, item.Name, item.Url, path, item.DurationMs, item.Order, new FileInfo(path).Length);
    }

    private void DeleteUnusedFiles(CachedRadioSnapshot snapshot, CachedRadioSnapshot? backup)
    {
        var keep = SnapshotPaths(snapshot);
        keep.UnionWith(SnapshotPaths(backup));
        keep.UnionWith(_playingPaths);
        keep.UnionWith(_preparedPaths);
        foreach (var file in Directory.EnumerateFiles(_paths.Cache))
        {
            // Files ending in ".part" are skipped because they may be downloads still in progress.
            // A failed delete is logged and the loop continues.
            if (keep.Contains(Path.GetFullPath(file)) || file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(file); }
            catch { _paths.AppendLog("Unused cache could not be deleted: " + file); }
        }
    }

    public async Task<int> ClearInactiveAsync(CancellationToken cancellationToken)
    {
        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // Uses the filtered active snapshot, which may come from ".bak", and checks for
            // cancellation before each file. The return value counts only the files actually
            // deleted.
            var snapshot = await LoadActiveAsync(cancellationToken);
            var backup = await AtomicJsonStore.ReadAsync<CachedRadioSnapshot>(_paths.Snapshot + ".bak", cancellationToken);
            var keep = SnapshotPaths(snapshot);
            keep.UnionWith(SnapshotPaths(backup));
            keep.UnionWith(_playingPaths);
            keep.UnionWith(_preparedPaths);
            var removed = 0;
            foreach (var file in Directory.EnumerateFiles(_paths.Cache))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (keep.Contains(Path.GetFullPath(file)) || file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex)
                {
                    _paths.AppendLog($"Cache file could not be deleted: {file} ({ex.Message})");
                }
            }
            return removed;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private static string StableUrl(string rawUrl)
    {
        // Query string and fragment are dropped in both branches. A relative or invalid URL is cut
        // at the first '?' or '#'.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
            return rawUrl.Split('?', '#')[0];
        return uri.GetLeftPart(UriPartial.Path);
    }

    private static string GetExtension(string url)
    {
        var extension = Path.GetExtension(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url).ToLowerInvariant();
        // Keeps only the five listed extensions, lowercased, so ".MP3" becomes ".mp3", while
        // ".ogg" or no extension also becomes ".mp3".
        return extension is ".mp3" or ".aac" or ".m4a" or ".wav" or ".wma" ? extension : ".mp3";
    }
}
