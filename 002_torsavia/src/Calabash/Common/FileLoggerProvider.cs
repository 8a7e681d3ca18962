/*
 * Each FileLogger only passes its level and name to the provider's Write. Write formats the line,
 * then under the lock creates the folder if needed and appends to that day's file, opening and
 * closing the file for each entry. GetLogger hands back the same logger object each time it is
 * asked for a given name.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace Calabash.Common
{
    /// <summary>
    /// Writes every log to one file a day ("yyyy-MM-dd.log") in the given folder, one line per
    /// entry with time, level and log name. Writes from all threads go through one lock.
    /// </summary>
    internal class FileLoggerProvider : ILoggerProvider
    {
        private class FileLogger : ILogger
        {
            private readonly FileLoggerProvider provider;
            private readonly string name;

            public FileLogger(FileLoggerProvider provider, string name)
            {
                this.provider = provider;
                this.name = name;
            }

            public void Debug(string message)
            {
                this.provider.Write("DEBUG", this.name, message);
            }

            public void Info(string message)
            {
                this.provider.Write("INFO", this.name, message);
            }

            public void Error(string message)
            {
                this.provider.Write("ERROR", this.name, message);
            }
        }

        private readonly object lockObject = new object();
        private readonly ConcurrentDictionary<string, ILogger> loggers = new ConcurrentDictionary<string, ILogger>();
        private readonly string folder;

        public FileLoggerProvider(string folder)
        {
            this.folder = folder;
        }

        public ILogger GetLogger(string logName)
        {
            return this.loggers.GetOrAdd(logName, name => new FileLogger(this, name));
        }

        private void Write(string level, string name, string message)
        {
            // The time is read once, so the timestamp in the line and the file it goes to agree.
            // An entry made just before midnight lands in that day's file even if it is written
            // after midnight.
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{name}] {message}{Environment.NewLine}";
            // Formatting and encoding happen outside the lock, so only the file append is
            // serialised.
            var bytes = Encoding.UTF8.GetBytes(line);
            lock (this.lockObject)
            {
                // An IOException drops the entry without notice. Other exceptions, such as an
                // UnauthorizedAccessException, reach the caller of Debug, Info or Error.
                try
                {
                    Directory.CreateDirectory(this.folder);
                    var path = Path.Combine(this.folder, $"{now:yyyy-MM-dd}.log");
                    // FileShare.ReadWrite lets others read the file while it is being appended to.
                    // Opening it for each entry means no handle stays open between entries.
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
