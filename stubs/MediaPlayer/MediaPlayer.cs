// A stand-in for WPF's MediaPlayer (an audio device), compiled only into the Linux test project;
// the program on Windows uses WPF's own. It plays nothing: Open reads the WAV header for the
// length, Position advances in real time while playing and not paused, MediaEnded is raised at the
// end and MediaFailed for a file it can't read as WAV. Events are raised later on the thread pool,
// never inside a call, and never while the private lock is held.
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Windows.Media;

public sealed class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(Exception errorException) => ErrorException = errorException;
    public Exception ErrorException { get; }
}

public sealed class MediaPlayer
{
    private readonly object _gate = new();
    private readonly Timer _timer;
    private long _generation;       // bumped by Open, Stop and Close; stale events are dropped
    private TimeSpan? _length;      // null: nothing open or the media failed
    private TimeSpan _position;     // position when the clock last stopped
    private long _startedAt;        // Stopwatch timestamp of the last Play while _playing
    private bool _playing, _ended;
    private double _volume = 0.5;
    private bool _isMuted;

    public MediaPlayer() => _timer = new Timer(_ => Tick());

    public event EventHandler? MediaEnded;
    public event EventHandler<ExceptionEventArgs>? MediaFailed;

    public double Volume { get { lock (_gate) return _volume; } set { lock (_gate) _volume = value; } }
    public bool IsMuted { get { lock (_gate) return _isMuted; } set { lock (_gate) _isMuted = value; } }
    public TimeSpan Position { get { lock (_gate) return CurrentPosition(); } }

    public void Open(Uri source)
    {
        ArgumentNullException.ThrowIfNull(source);
        TimeSpan? length = null;
        Exception? failure = null;
        try { length = ReadWavLength(source); }
        catch (Exception exception) { failure = exception; }
        long generation;
        lock (_gate) { Reset(); (generation, _length) = (_generation, length); }
        if (failure is not null) Raise(generation, () => MediaFailed?.Invoke(this, new ExceptionEventArgs(failure)));
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_length is null || _playing || _ended) return;
            (_playing, _startedAt) = (true, Stopwatch.GetTimestamp());
            _timer.Change(20, 20);
        }
    }

    public void Pause() { lock (_gate) { (_position, _playing) = (CurrentPosition(), false); StopTimer(); } }

    public void Stop() { lock (_gate) { TimeSpan? length = _length; Reset(); _length = length; } }

    public void Close() { lock (_gate) Reset(); }

    private void Reset()
    {
        (_generation, _length, _position, _playing, _ended) = (_generation + 1, null, TimeSpan.Zero, false, false);
        StopTimer();
    }

    private void StopTimer() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

    private TimeSpan CurrentPosition()
    {
        if (!_playing || _length is not TimeSpan length) return _position;
        TimeSpan position = _position + Stopwatch.GetElapsedTime(_startedAt);
        return position < length ? position : length;
    }

    private void Tick()
    {
        long generation;
        lock (_gate)
        {
            if (!_playing || _length is not TimeSpan length || CurrentPosition() < length) return;
            (_position, _playing, _ended, generation) = (length, false, true, _generation);
            StopTimer();
        }
        Raise(generation, () => MediaEnded?.Invoke(this, EventArgs.Empty));
    }

    // Raises later on the thread pool, unless Open, Stop or Close has moved on since.
    private void Raise(long generation, Action raise) => ThreadPool.QueueUserWorkItem(_ =>
    {
        lock (_gate) { if (_generation != generation) return; }
        raise();
    });

    // Walks the RIFF chunks: byte rate at offset 8 of "fmt ", length = "data" size / byte rate.
    private static TimeSpan ReadWavLength(Uri source)
    {
        if (!source.IsAbsoluteUri || !source.IsFile) throw new NotSupportedException($"Not a local file: {source}");
        using var reader = new BinaryReader(File.OpenRead(source.LocalPath));
        Stream stream = reader.BaseStream;
        if (stream.Length < 12 || Id(reader) != "RIFF" || reader.ReadUInt32() < 4 || Id(reader) != "WAVE")
            throw new InvalidDataException("Not a RIFF/WAVE file.");
        uint byteRate = 0;
        long? dataSize = null;
        while (dataSize is null || byteRate == 0)
        {
            if (stream.Length - stream.Position < 8) throw new InvalidDataException("WAV file has no fmt or data chunk.");
            string id = Id(reader);
            long size = reader.ReadUInt32(), next = stream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("WAV fmt chunk is too short.");
                reader.ReadBytes(8);
                byteRate = reader.ReadUInt32();
                if (byteRate == 0) throw new InvalidDataException("WAV byte rate is zero.");
            }
            else if (id == "data") dataSize = size;
            if (dataSize is null || byteRate == 0) stream.Position = next;
        }
        return TimeSpan.FromSeconds((double)dataSize.Value / byteRate);
    }

    private static string Id(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
