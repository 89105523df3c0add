// Stand-in for Windows.Foundation: the asynchronous operation that the library hands to apps, the
// event handler type of the device watcher, the metadata attributes on the library's types, and
// the extension that wraps a task as an operation. Written from what WinUsbRC calls.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// An operation that a caller awaits for its result.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
        TaskAwaiter<TResult> GetAwaiter();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    /// <summary>
    /// Fixed identity of a type; nothing reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Delegate | AttributeTargets.Interface)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k)
        {
        }
    }

    /// <summary>
    /// Names the class that alone implements an interface; nothing reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type typeName)
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncOperationExtensions
    {
        /// <summary>
        /// Wraps the task so that awaiting the operation gives the task's result.
        /// </summary>
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> task)
        {
            return new TaskOperation<TResult>(task);
        }

        private sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
        {
            private readonly Task<TResult> task;

            public TaskOperation(Task<TResult> task)
            {
                this.task = task;
            }

            public TaskAwaiter<TResult> GetAwaiter()
            {
                return task.GetAwaiter();
            }
        }
    }
}
