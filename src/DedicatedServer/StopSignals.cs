using System.Runtime.InteropServices;
using System.Threading;

namespace NoQuarter.DedicatedServer
{
    /// <summary>
    /// SIGTERM, SIGINT and SIGQUIT. SIGKILL cannot be caught, so any stop must
    /// arrive as one of those three: the registration is what turns the
    /// signal into a shutdown instead of the default of dying mid-step. A
    /// second signal interrupts the drain rather than being swallowed.
    /// </summary>
    internal sealed class StopSignals : System.IDisposable
    {
        private readonly CancellationTokenSource stop = new();
        private readonly CancellationTokenSource abort = new();
        private readonly System.Collections.Generic.List<PosixSignalRegistration> registrations = new();
        private int received;

        public StopSignals()
        {
            PosixSignal[] wanted = { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGQUIT };
            foreach (var signal in wanted)
            {
                try
                {
                    registrations.Add(PosixSignalRegistration.Create(signal, OnSignal));
                }
                catch (System.Exception problem) when (problem is System.PlatformNotSupportedException or System.IO.IOException)
                {
                    // Not raisable on this platform; the token simply never fires.
                }
            }
        }

        public CancellationToken Stop => stop.Token;
        public CancellationToken Abort => abort.Token;

        private void OnSignal(PosixSignalContext context)
        {
            // Cancel suppresses the runtime's default termination so the process lives on to
            // drain.
            context.Cancel = true;
            // Interlocked makes the first signal the only one that starts the drain, even if two
            // arrive at once.
            if (Interlocked.Increment(ref received) == 1)
            {
                System.Console.WriteLine($"{context.Signal}: draining (send it again to stop at once)");
                stop.Cancel();
                return;
            }

            System.Console.WriteLine($"{context.Signal}: stopping now");
            abort.Cancel();
        }

        /// <summary>
        /// The token sources are not disposed here; only the signal hooks are released.
        /// </summary>
        public void Dispose()
        {
            foreach (var registration in registrations)
                registration.Dispose();
        }
    }
}
