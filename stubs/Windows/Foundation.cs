// Stand-in for the Windows Runtime's Windows.Foundation and Windows.Foundation.Metadata: the async
// interfaces wrap a .NET Task, and the metadata attributes carry their values and do nothing else.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>
    /// Every async interface is backed by TaskAsyncInfo around a .NET Task: Status reads the task's
    /// state, and GetResults waits on the task, then returns its result or rethrows its exception.
    /// </summary>
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public interface IAsyncAction : IAsyncInfo
    {
        void GetResults();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo
    {
        TResult GetResults();
    }

    public interface IStringable
    {
        string ToString();
    }

    public interface IClosable
    {
        void Close();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct HResult
    {
        public int Value;
    }

    internal interface ITaskInfo
    {
        Task Task { get; }
    }

    // The one implementation of the async interfaces: a wrapped task.
    internal sealed class TaskAsyncInfo<TResult, TProgress> : ITaskInfo, IAsyncAction, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal TaskAsyncInfo(Task task) { Task = task; }

        public Task Task { get; }

        public AsyncStatus Status => Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error : Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        /// <summary>
        /// GetResults blocks until the task ends in this stub, whereas the Windows Runtime throws
        /// when it is called before the operation has completed.
        /// </summary>
        void IAsyncAction.GetResults() => Task.GetAwaiter().GetResult();

        public TResult GetResults() => Task is Task<TResult> typed ? typed.GetAwaiter().GetResult() : default(TResult);
    }
}

namespace Windows.Foundation.Metadata
{
    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3, InvalidThreading = 0 }

    public enum MarshalingType { None = 1, Agile = 2, Standard = 3, InvalidMarshaling = 0 }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
        public ActivatableAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type type) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class OverloadAttribute : Attribute
    {
        public OverloadAttribute(string method) { }
    }

    public enum DeprecationType { Deprecate, Remove }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class DeprecatedAttribute : Attribute
    {
        public DeprecatedAttribute(string message, DeprecationType type, uint version) { }
    }
}
