/*
 * Copies one stream into another in chunks of a caller-chosen size and reports the running byte
 * total after each write. The download helper turns that total into a fraction of the content
 * length.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public static class StreamExtensions
    {
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("Has to be readable", nameof(source));
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }

            if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", nameof(destination));
            }

            // Zero passes this check; a zero-length buffer makes the first ReadAsync return 0, so
            // the loop ends without copying anything.
            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;

            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(true)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(true);
                totalBytesRead += bytesRead;
                // Reports the cumulative total, not the chunk size: reads of 1,000,000 then
                // 500,000 bytes report 1,000,000 then 1,500,000.
                progress.Report(totalBytesRead);
                // Forces the loop to continue asynchronously after every chunk.
                await Task.Yield();
            }
        }
    }
}
