using System;
using System.IO;

namespace Raldanor.Common
{
    /// <summary>
    /// Appends each line, with its date and time, to a text file.
    /// </summary>
    public class LogFile : LogBase
    {
        private readonly object _lock = new object();
        private string _filename;

        public LogFile(string filename)
        {
            _filename = filename;
        }

        public override void LogLine(string line)
        {
            lock (_lock)
            {
                File.AppendAllText(_filename, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
        }
    }
}
