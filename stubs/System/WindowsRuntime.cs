// Stand-in for the .NET bridge to the Windows Runtime (System.WindowsRuntimeSystemExtensions and
// System.Runtime.InteropServices.WindowsRuntime): task and async-interface conversions over the
// Windows.Foundation stand-in, the event token table, and byte-array buffers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncAction AsAsyncAction(this Task task) => new TaskAsyncInfo<object, object>(task);

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> task) => new TaskAsyncInfo<TResult, object>(task);

        public static IAsyncOperationWithProgress<TResult, TProgress> AsAsyncOperationWithProgress<TResult, TProgress>(this Task<TResult> task) => new TaskAsyncInfo<TResult, TProgress>(task);

        public static Task AsTask(this IAsyncAction source) => Unwrap(source);

        /// <summary>
        /// Cancelling the token only ends the wait, while the library's AsTask also calls Cancel on
        /// the source.
        /// </summary>
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken) => Unwrap(source).WaitAsync(cancellationToken);

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => (Task<TResult>)Unwrap(source);

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) => ((Task<TResult>)Unwrap(source)).WaitAsync(cancellationToken);

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => (Task<TResult>)Unwrap(source);

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken) => ((Task<TResult>)Unwrap(source)).WaitAsync(cancellationToken);

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => source.AsTask().GetAwaiter();

        /// <summary>
        /// A source that does not implement ITaskInfo throws InvalidCastException here, while the
        /// library converts any implementation.
        /// </summary>
        private static Task Unwrap(IAsyncInfo source) => ((ITaskInfo)source).Task;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public struct EventRegistrationToken
    {
        internal long Value;
    }

    // Keeps the handlers of one event; InvocationList is their combined delegate, or null.
    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly Dictionary<long, T> handlers = new Dictionary<long, T>();
        private long next;

        public T InvocationList { get; private set; }

        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable)
        {
            Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null);
            return refEventTable;
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            lock (handlers)
            {
                var token = new EventRegistrationToken { Value = ++next };
                handlers[token.Value] = handler;
                Update();
                return token;
            }
        }

        public void RemoveEventHandler(T handler)
        {
            lock (handlers)
            {
                foreach (var pair in handlers)
                {
                    if (Equals(pair.Value, handler))
                    {
                        handlers.Remove(pair.Key);
                        break;
                    }
                }
                Update();
            }
        }

        private void Update()
        {
            Delegate combined = null;
            foreach (var handler in handlers.Values)
            {
                combined = Delegate.Combine(combined, handler as Delegate);
            }
            InvocationList = combined as T;
        }
    }

    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);

        public static byte[] ToArray(this global::Windows.Storage.Streams.IBuffer source) => ((global::Windows.Storage.Streams.Buffer)source).Data[..(int)source.Length];

        /// <summary>
        /// The stream reads a copy, so writes to it leave the buffer unchanged, while the library's
        /// stream shares the buffer's memory.
        /// </summary>
        public static IO.Stream AsStream(this global::Windows.Storage.Streams.IBuffer source) => new IO.MemoryStream(source.ToArray());
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForWrite(this global::Windows.Storage.Streams.IOutputStream windowsRuntimeStream) => ((global::Windows.Storage.Streams.NetStream)windowsRuntimeStream).Stream;
    }
}
