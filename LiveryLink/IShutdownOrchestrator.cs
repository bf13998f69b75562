/*
 * Contract exposing a shutting-down flag and two ways to end: Shutdown, Kill.
 */
namespace LiveryLink
{
    public interface IShutdownOrchestrator
    {
        bool IsShuttingDown { get; }

        void Shutdown();

        void Kill();
    }
}
