/*
 * Starts a cancellable task at construction and lets callers signal cancellation. Cancel only sets
 * the flag and does not wait, so the task must check the token or IsCancellationRequested itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obvirex.Clients.Photobooth.IosComms.Domain
{
    public class TaskWrapper
    {
        private CancellationTokenSource Cts { get; set; }
        private Task Task { get; set; }
        public bool IsCancellationRequested { get { return Cts.IsCancellationRequested; } }

        public TaskWrapper(Func<CancellationToken, Task> taskProvider)
        {
            Cts = new CancellationTokenSource();
            Task = taskProvider(Cts.Token);
        }

        public void Cancel()
        {
            Cts.Cancel();
        }
    }
}
