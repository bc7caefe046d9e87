using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace VALRELIO.Services.AccessGate.Common.Queueger
{
    /// <summary>
    /// Queued logger: Write puts a Msg on the queue and returns, and a thread-pool worker appends
    /// the queue to the file of the message's period under logRoot. The log settings of
    /// ConfigConstString (size, backups, information entries) apply.
    /// </summary>
    public class Queueger : IDisposable
    {
        /// <summary>
        /// One lock for every logger of the process, since several may share one file.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly ConcurrentQueue<Msg> queue = new ConcurrentQueue<Msg>();
        private readonly string logRoot;
        private readonly LogType logType;
        private int writing;

        public Queueger(string logRoot, LogType logType)
        {
            this.logRoot = logRoot;
            this.logType = logType;
        }

        public void Write(string text, MsgType type)
        {
            Enqueue(new Msg(text, type));
        }

        public void Write(Exception exception, MsgType type)
        {
            Enqueue(new Msg(exception, type));
        }

        private void Enqueue(Msg msg)
        {
            if (msg.Type == MsgType.Information && !ConfigConstString.IsInfoAndDebugLogEnabled)
            {
                return;
            }
            queue.Enqueue(msg);
            if (Interlocked.CompareExchange(ref writing, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(WriteQueued);
            }
        }

        private void WriteQueued(object state)
        {
            // A message queued after the last dequeue but before the flag is cleared is picked up
            // by the next round.
            do
            {
                Flush();
                Interlocked.Exchange(ref writing, 0);
            } while (!queue.IsEmpty && Interlocked.CompareExchange(ref writing, 1, 0) == 0);
        }

        private void Flush()
        {
            lock (FileLock)
            {
                Msg msg;
                while (queue.TryDequeue(out msg))
                {
                    Append(msg);
                }
            }
        }

        private void Append(Msg msg)
        {
            Directory.CreateDirectory(logRoot);
            var path = Path.Combine(logRoot, GetFileName(msg.Datetime));
            var file = new FileInfo(path);
            if (file.Exists && file.Length > ConfigConstString.MaximumLogFileSize * 1024L)
            {
                RollOver(path);
            }
            var text = msg.Exception != null ? msg.Exception.ToString() : msg.Text;
            var entry = Encoding.UTF8.GetBytes(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}{3}", msg.Datetime, msg.Type, text, Environment.NewLine));
            // Shared, since the services of one machine may log to the same file.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Write(entry, 0, entry.Length);
            }
        }

        /// <summary>
        /// One file per period: 2026-12-14.log, 2026-W51.log, 2026-12.log or 2026.log.
        /// </summary>
        private string GetFileName(DateTime time)
        {
            switch (logType)
            {
                case LogType.Daily:
                    return time.ToString("yyyy-MM-dd") + ".log";
                case LogType.Weekly:
                    // ISO 8601: a week is named by the year that holds its Thursday.
                    var thursday = time.AddDays(3 - ((int)time.DayOfWeek + 6) % 7);
                    return string.Format("{0:yyyy}-W{1:00}.log", thursday, (thursday.DayOfYear - 1) / 7 + 1);
                case LogType.Monthly:
                    return time.ToString("yyyy-MM") + ".log";
                default:
                    return time.ToString("yyyy") + ".log";
            }
        }

        /// <summary>
        /// The full file becomes path.1 and older backups move up one number. BackLogFileCount 0
        /// keeps no backup and a negative count keeps all of them.
        /// </summary>
        private static void RollOver(string path)
        {
            int count = ConfigConstString.BackLogFileCount;
            if (count == 0)
            {
                File.Delete(path);
                return;
            }
            int last = 1;
            while (File.Exists(path + "." + last) && (count < 0 || last < count))
            {
                last++;
            }
            File.Delete(path + "." + last);
            for (int i = last - 1; i >= 1; i--)
            {
                File.Move(path + "." + i, path + "." + (i + 1));
            }
            File.Move(path, path + ".1");
        }

        /// <summary>
        /// Writes what is still queued before it returns.
        /// </summary>
        public void Dispose()
        {
            Flush();
        }
    }
}
