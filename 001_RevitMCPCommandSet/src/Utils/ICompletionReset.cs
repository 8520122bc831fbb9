/*
 * A waitable handler that can clear its completion signal, so that a wait after a fresh raise
 * only sees a completion of that raise.
 */
namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Clears a handler's completion before its event is raised again.
    /// </summary>
    public interface ICompletionReset
    {
        void ResetCompletion();
    }
}
