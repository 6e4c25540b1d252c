/*
 * Creates the _update_logs folder under the given root and names the file from the current local
 * time plus eight hex digits of a new GUID, so two runs in the same second don't share a file. Add
 * appends one time-stamped UTF-8 line under a lock, so calls from several threads don't
 * interleave.
 */
using System;
using System.IO;
using System.Text;

namespace AutoUpdateApp
{
    /// <summary>
    /// One update run's log file under root\_update_logs, one time-stamped line per entry.
    /// </summary>
    internal sealed class UpdateJournal
    {
        private readonly object gate = new object();
        public readonly string PathName;

        public UpdateJournal(string root)
        {
            string folder = Path.Combine(root, "_update_logs");
            Directory.CreateDirectory(folder);
            PathName = Path.Combine(folder, "update_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
        }

        public void Add(string text)
        {
            lock (gate) File.AppendAllText(PathName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine, Encoding.UTF8);
        }
    }
}
