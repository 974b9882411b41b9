using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    public static class StreamExtensions
    {
        /// <summary>
        /// The timeout applies per read rather than to the whole copy. The loop ends when a read
        /// returns 0 at end of stream.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress, CancellationToken cancellationToken = default)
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

            if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", nameof(destination));
            }
            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            byte[] buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead = -1;
            // A read still pending after 20 seconds raises TimeoutException, and the pending read
            // is left running.
            TimeSpan downloadTimeout = TimeSpan.FromSeconds(20);

            while (bytesRead != 0)
            {
                Task<int> readTask = source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                using (CancellationTokenSource ts = new CancellationTokenSource())
                {
                    // Start two tasks, one to read, one to do timeout
                    await Task.WhenAny(readTask, Task.Delay(downloadTimeout, ts.Token));

                    if (!readTask.IsCompleted)
                    {
                        // The timeout task completed first, so our data transfer exceeded the allowed time

                        // NB: We do not yet care about what Result the original
                        //     download task (which is still running in the background)
                        //     gets

                        throw new TimeoutException();
                    }

                    // Make sure the timeout task is cancelled now that our readTask is finished
                    ts.Cancel();

                    bytesRead = readTask.Result;
                    await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                    totalBytesRead += bytesRead;
                    // The final zero-byte pass reports the same total again.
                    progress.Report(totalBytesRead);

                    // unblock this thread and get in the queue to keep processing when possible
                    await Task.Yield();
                }
            }
        }
    }
}
