/*
 * Event data that carries a destroy type plus a one-shot completion signal: the handler calls
 * Complete, and a thread blocked in Wait then resumes.
 */
using System;
using System.Threading.Tasks;

namespace SAP.Logon.Core
{
    /// <summary>
    /// Event args for handling registration destruction event.
    /// </summary>
    public sealed partial class RegistrationDestroyedEventArgs : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegistrationDestroyedEventArgs"/> class.
        /// </summary>
        /// <param name="destroyType">Destroy type.</param>
        public RegistrationDestroyedEventArgs(string destroyType)
        {
            this.DestroyType = destroyType;
            // Each instance gets its own source; SetResult succeeds only once, so a second
            // Complete throws InvalidOperationException.
            this.CompleteEvent = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        public void Close()
        {
            this.Dispose();
        }

        /// <summary>
        /// Complete the event.
        /// </summary>
        public void Complete()
        {
            this.CompleteEvent.SetResult(true);
        }

        public string DestroyType { get; }

        public string DeviceUserId { get; set; }

        internal TaskCompletionSource<bool> CompleteEvent { get; }

        internal System.Threading.EventWaitHandle InternalResetEvent { get; set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Wait for the event to complete for synchronous cases.
        /// </summary>
        public void Wait()
        {
            // Blocks until Complete runs; if it never runs, this call never returns.
            this.CompleteEvent.Task.Wait();
        }
    }
}
