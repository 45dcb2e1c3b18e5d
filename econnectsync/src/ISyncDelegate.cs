/*
 * Callback contract for start and finish notices and for debug, info, error and exception
 * messages.
 */
using System;

namespace econnect.sync
{
    public interface ISyncDelegate
    {
        void OnStarded();
        void OnFinished();

        void OnDebug(string what);
        void OnInfo(string what);
        void OnError(string what);
        void OnException(Exception ex, string extra = null);
    }
}
