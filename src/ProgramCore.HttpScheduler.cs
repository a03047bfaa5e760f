/*
 * Paces official HTTP requests across every process that shares one data directory. The start of
 * the last granted request is kept as Unix milliseconds in official-http-scheduler.dat, which is
 * read and rewritten under an exclusive file lock, so two panels or an automatic run and a panel
 * keep the same gap between their requests. WaitAsync grants the next start no earlier than the
 * gap after the recorded one; LastStarted then holds the previous start, which the query script
 * receives as its not-before and interval base. A file that cannot be written stops the request
 * with OfficialSchedulerWriteException instead of letting it go out unpaced.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>
        /// Raised by CheckControl and the scheduler when a pause was requested before a request
        /// went out. It is an OperationCanceledException, so every catch names it first.
        /// </summary>
        public sealed class OfficialPauseBeforeRequestException : OperationCanceledException
        {
            public OfficialPauseBeforeRequestException() : base("官网查询已在请求发出前暂停。") { }
        }

        /// <summary>
        /// The shared request-gap record could not be read or written; reported as
        /// scheduler_write_failed.
        /// </summary>
        public sealed class OfficialSchedulerWriteException : Exception
        {
            public OfficialSchedulerWriteException() : base("本地请求间隔记录无法写入。") { }
        }

        public sealed class OfficialHttpScheduler
        {
            private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            private readonly string path;
            private readonly Func<DateTime> clock;
            private readonly object gate = new object();
            private readonly SemaphoreSlim local = new SemaphoreSlim(1, 1);
            /// <summary>
            /// The start before the one last granted by this instance, or the recorded start read
            /// by Reload. Null until a start is known.
            /// </summary>
            public DateTime? LastStarted { get; private set; }

            /// <summary>
            /// clock defaults to DateTime.UtcNow.
            /// </summary>
            public OfficialHttpScheduler(string dataDirectory, Func<DateTime> clock)
            {
                path = Path.Combine(Path.GetFullPath(dataDirectory), "official-http-scheduler.dat");
                this.clock = clock ?? (() => DateTime.UtcNow);
            }

            public static long UnixMilliseconds(DateTime value)
            {
                var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
                return (long)Math.Floor((utc - Epoch).TotalMilliseconds);
            }

            /// <summary>
            /// Re-reads the recorded start, so a run begins from what other processes wrote.
            /// </summary>
            public void Reload()
            {
                long recorded = Exchange(null);
                lock (gate) LastStarted = recorded > 0 ? Epoch.AddMilliseconds(recorded) : (DateTime?)null;
            }

            /// <summary>
            /// Waits until gapSeconds after the recorded start, then records now as the new start
            /// in one locked read-and-write, so no other holder of the file can take the same slot.
            /// stop is checked between slices of at most 200 ms and raises
            /// OfficialPauseBeforeRequestException.
            /// </summary>
            public async Task WaitAsync(int gapSeconds, Func<bool> stop, CancellationToken cancel)
            {
                long gap = Math.Max(0, gapSeconds) * 1000L;
                await local.WaitAsync(cancel).ConfigureAwait(false);
                try
                {
                    while (true)
                    {
                        if (stop != null && stop()) throw new OfficialPauseBeforeRequestException();
                        cancel.ThrowIfCancellationRequested();
                        long now = UnixMilliseconds(clock()), previous = 0, wait = 0;
                        Exchange(recorded =>
                        {
                            previous = recorded;
                            wait = recorded > 0 ? recorded + gap - now : 0;
                            return wait > 0 ? (long?)null : now;
                        });
                        if (wait <= 0)
                        {
                            lock (gate) LastStarted = previous > 0 ? Epoch.AddMilliseconds(previous) : (DateTime?)null;
                            return;
                        }
                        await Task.Delay((int)Math.Min(200, wait), cancel).ConfigureAwait(false);
                    }
                }
                finally { local.Release(); }
            }

            /// <summary>
            /// Records the real start of a request that went out after its grant. The record only
            /// moves forward, so browser latency can lengthen the next gap but never shorten it.
            /// </summary>
            public void Commit(DateTime started)
            {
                long value = UnixMilliseconds(started);
                Exchange(recorded => recorded < value ? value : (long?)null);
            }

            /// <summary>
            /// Reads the record under an exclusive lock and, when update returns a value, writes it
            /// back before the lock is released. Sharing conflicts are retried for up to 5 seconds.
            /// Returns the value read.
            /// </summary>
            private long Exchange(Func<long, long?> update)
            {
                var waited = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    FileStream stream;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException) when (waited.ElapsedMilliseconds < 5000 && File.Exists(path))
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    catch (Exception) { throw new OfficialSchedulerWriteException(); }
                    using (stream)
                    {
                        long recorded = 0;
                        try
                        {
                            var buffer = new byte[32];
                            int read = stream.Read(buffer, 0, buffer.Length);
                            long parsed;
                            if (long.TryParse(Encoding.ASCII.GetString(buffer, 0, read).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) recorded = parsed;
                            long? next = update == null ? null : update(recorded);
                            if (next.HasValue)
                            {
                                var text = Encoding.ASCII.GetBytes(next.Value.ToString(CultureInfo.InvariantCulture));
                                stream.SetLength(0);
                                stream.Position = 0;
                                stream.Write(text, 0, text.Length);
                                stream.Flush(true);
                            }
                        }
                        catch (IOException) { throw new OfficialSchedulerWriteException(); }
                        catch (UnauthorizedAccessException) { throw new OfficialSchedulerWriteException(); }
                        return recorded;
                    }
                }
            }
        }
    }
}
