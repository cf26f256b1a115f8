/*
 * Copies a download stream into a destination while enforcing a size cap, a per-read stall timeout
 * and an optional exact expected length, throwing InvalidDataException when any size check fails.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRix.Radio.Services;

public static class BoundedDownload
{
    public static async Task CopyAsync(Stream source, Stream destination, long? expectedBytes, long maximumBytes, TimeSpan stallTimeout, CancellationToken cancellationToken)
    {
        // A declared length above the cap is refused before reading anything.
        if (expectedBytes > maximumBytes) throw new InvalidDataException("İndirilecek dosya boyut sınırını aşıyor.");
        byte[] buffer = new byte[81920]; long total = 0;
        while (true)
        {
            // A fresh linked source per read makes stallTimeout apply to each read, not to the
            // whole copy.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readTimeout.CancelAfter(stallTimeout);
            int read = await source.ReadAsync(buffer, readTimeout.Token);
            if (read == 0) break;
            total += read;
            if (total > maximumBytes) throw new InvalidDataException("İndirilen dosya boyut sınırını aşıyor.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // A stream that ends early or runs long against a known length counts as incomplete.
        if (expectedBytes is { } expected && total != expected) throw new InvalidDataException("Dosya eksik indirildi.");
        await destination.FlushAsync(cancellationToken);
    }
}
