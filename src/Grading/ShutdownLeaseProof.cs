/*
 * Hands out a shutdown lease only after it confirms that no execution is in flight, that the
 * request became terminal, and that this confirmation was persisted, in that order.
 */
using System; using System.Threading.Tasks;

namespace Ixrovik.Benchmark.Grading
{
    public static class ShutdownLeaseProof
    {
        public static async Task<IDisposable> AcquireAsync(Func<Task<IDisposable>> acquire, Func<int> inFlight, Func<Task<bool>> finalizeAndVerifyTerminal, Func<Task> persistConfirmed)
        {
            IDisposable lease=null;
            try
            {
                lease=await acquire();
                if(lease==null || inFlight()!=0) throw new InvalidOperationException("Execution shutdown could not be confirmed.");
                if(!await finalizeAndVerifyTerminal()) throw new InvalidOperationException("Request did not become terminal.");
                await persistConfirmed();
                // Clearing lease passes ownership to the caller, and on any throw the finally
                // block disposes it.
                var retained=lease; lease=null; return retained;
            }
            finally { lease?.Dispose(); }
        }
    }
}
