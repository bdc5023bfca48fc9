/*
 * Opens a file in a given directory for exclusive read-write use, creating it when absent, and
 * keeps retrying while the file is held elsewhere. The directory passes FileHelper checks before
 * it is created, and the combined path is rechecked on every attempt. Between attempts the loop
 * waits on the cancellation token's handle for at most 50 ms, until the timeout runs out or
 * cancellation is requested.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Resources;

namespace App.Configuration
{
    internal static class FileOpener
    {
        internal static FileStream OpenWithRetry(string directory, string fileName, int timeoutMilliseconds, System.Threading.CancellationToken cancellationToken, string timeoutMessage)
        {
            if (timeoutMilliseconds < 0) throw new ArgumentOutOfRangeException(StringTable.VK());
            FileHelper.EnsureNoReparsePoints(directory);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName);
            FileHelper.EnsureWithin(directory, path);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    FileHelper.EnsureWithin(directory, path);
                    var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // A stream opened just as cancellation arrives is disposed, so the caller
                    // never receives a handle after cancellation.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        fs.Dispose();
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    return fs;
                }
                catch (IOException iox)
                {
                    // Only the low 16 bits of the HRESULT are compared. Codes 32 and 33 are
                    // retried, and any other IOException propagates unchanged.
                    int code = Marshal.GetHRForException(iox) & 0xFFFF;
                    if (code != 32 && code != 33) throw;
                    long remaining = timeoutMilliseconds - sw.ElapsedMilliseconds;
                    if (remaining <= 0) throw new IOException(timeoutMessage, iox);
                    // The wait is capped by the time left. With a 120 ms timeout and 100 ms
                    // elapsed, the next wait is 20 ms, while a timeout of 0 fails on the first
                    // conflict. A signalled handle means cancellation, which then throws.
                    if (cancellationToken.WaitHandle.WaitOne((int)Math.Min(50L, remaining))) cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }
}
