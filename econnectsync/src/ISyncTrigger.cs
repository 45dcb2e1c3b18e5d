/*
 * Contract for a trigger that can be started, returning a bool, and stopped.
 */
namespace econnect.sync
{
    public interface ISyncTrigger
    {
        bool Start();
        void Stop();
    }
}
