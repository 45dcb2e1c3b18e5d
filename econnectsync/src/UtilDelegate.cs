/*
 * Three ISyncDelegate sinks for sync progress and errors: log4net, a text file and the console.
 * The file and console sinks can be limited to errors, which drops start, finish, debug and info
 * messages and shortens each exception to its message chain. The log4net sink always writes that
 * chain as an error and the full exception at debug level, leaving any filtering to the log4net
 * configuration.
 */
namespace econnect.sync
{
    using System;
    using System.Reflection;

    public class SyncDelegateLog4net : ISyncDelegate
    {
        /// <summary>
        /// Static and shared by all instances; the first constructor creates it, named after this
        /// class's type.
        /// </summary>
        static log4net.ILog mLog;

        public SyncDelegateLog4net()
        {
            if (mLog == null)
            {
                mLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        public void OnStarded()
        {
            mLog.Info("Synchronization started...");
        }

        public void OnDebug(string what)
        {
            mLog.Debug(what);
        }

        public void OnInfo(string what)
        {
            mLog.Info(what);
        }

        public void OnError(string what)
        {
            mLog.Error(what);
        }

        public void OnFinished()
        {
            mLog.Info("Synchronization finished.");
        }

        /// <summary>
        /// The chain joins the outer message and each inner one, so extra "Load" with messages "A"
        /// and inner "B" gives "Load =&gt; A -&gt; B".
        /// </summary>
        public void OnException(Exception ex, string extra = null)
        {
            String msg = String.Empty;
            if (!String.IsNullOrWhiteSpace(extra))
            {
                msg = extra + " => ";
            }

            msg += ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                msg += " -> " + inner.Message;
            }

            mLog.Error(msg);
            mLog.Debug(ex.ToString());
        }
    }

    public class SyncDelegateFile : ISyncDelegate
    {
        /// <summary>
        /// When true, only OnError and OnException write anything.
        /// </summary>
        bool mOnlyErrors;
        Raldanor.Common.LogBase mLog;

        public SyncDelegateFile(String filename, bool onlyErrors = false)
        {
            mOnlyErrors = onlyErrors;
            mLog = new Raldanor.Common.LogFile(filename);
        }

        public void OnStarded()
        {
            if (!mOnlyErrors)
            {
                mLog.LogLine("Synchronization started...");
            }
        }

        public void OnDebug(string what)
        {
            if (!mOnlyErrors)
            {
                mLog.LogLine("Debug: " + what);
            }
        }

        public void OnInfo(string what)
        {
            if (!mOnlyErrors)
            {
                mLog.LogLine("Info: " + what);
            }
        }

        /// <summary>
        /// Errors are written whatever mOnlyErrors is.
        /// </summary>
        public void OnError(string what)
        {
            mLog.LogLine("ERROR: " + what);
        }

        public void OnFinished()
        {
            if (!mOnlyErrors)
            {
                mLog.LogLine("Synchronization finished.");
            }
        }

        public void OnException(Exception ex, string extra = null)
        {
            String msg = String.Empty;
            if (!String.IsNullOrWhiteSpace(extra))
            {
                msg = extra + " => ";
            }

            // Without the errors-only limit, ToString writes the full exception, including its
            // stack trace and inner exceptions.
            if (mOnlyErrors)
            {
                msg += ex.Message;
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    msg += " -> " + inner.Message;
                }
            }
            else
            {
                msg += ex.ToString();
            }

            mLog.LogLine("ERROR: " + msg);
        }
    }


    public class SyncDelegateConsole : ISyncDelegate
    {
        /// <summary>
        /// When true, only OnError and OnException print anything.
        /// </summary>
        bool mOnlyErrors;

        public SyncDelegateConsole(bool onlyErrors = false)
        {
            mOnlyErrors = onlyErrors;
        }

        public void OnStarded()
        {
            if (!mOnlyErrors)
            {
                System.Console.WriteLine("Synchronization started...");
            }
        }

        public void OnDebug(string what)
        {
            if (!mOnlyErrors)
            {
                System.Console.WriteLine("Debug: " + what);
            }
        }

        public void OnInfo(string what)
        {
            if (!mOnlyErrors)
            {
                System.Console.WriteLine("Info: " + what);
            }
        }

        public void OnError(string what)
        {
            System.Console.WriteLine("ERROR: " + what);
        }

        public void OnFinished()
        {
            if (!mOnlyErrors)
            {
                System.Console.WriteLine("Synchronization finished.");
            }
        }

        /// <summary>
        /// Builds the same text as the file sink, printed with an "ERROR: " prefix.
        /// </summary>
        public void OnException(Exception ex, string extra = null)
        {
            String msg = String.Empty;
            if (!String.IsNullOrWhiteSpace(extra))
            {
                msg = extra + " => ";
            }

            if (mOnlyErrors)
            {
                msg += ex.Message;
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    msg += " -> " + inner.Message;
                }
            }
            else
            {
                msg += ex.ToString();
            }

            System.Console.WriteLine("ERROR: " + msg);
        }
    }
}//end namespce econnect.sync
