/*
 * Minimal contract for remote data, exposing only whether it holds data.
 */
namespace econnect.sync
{
    public interface IRemoteData
    {
        bool HasData { get; }
    }
}
