namespace Raldanor.Common
{
    /// <summary>
    /// A log that takes one line at a time.
    /// </summary>
    public abstract class LogBase
    {
        public abstract void LogLine(string line);
    }
}
