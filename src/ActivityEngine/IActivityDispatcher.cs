/*
 * Contract for a named dispatcher that reports whether it is enabled and can dispatch, stop and be
 * disposed.
 */
namespace VALRELIO.Services.AccessGate.Common.ActivityEngine
{
    public interface IActivityDispatcher
    {
        string Name { get; }

        bool Enabled { get; }

        void Dispatch();

        void Stop();

        void Dispose();
    }
}
