// Stand-in for the app's main view and its UI thread (Windows.ApplicationModel.Core and
// Windows.UI.Core): one thread of its own that runs the callbacks it is given one at a time, in
// order, as a UI thread does.
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public enum CoreDispatcherPriority
    {
        High,
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<(DispatchedHandler, TaskCompletionSource<bool>)> queue =
            new BlockingCollection<(DispatchedHandler, TaskCompletionSource<bool>)>();

        internal CoreDispatcher()
        {
            new Thread(() =>
            {
                foreach (var (callback, done) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback();
                        done.SetResult(true);
                    }
                    catch (System.Exception e)
                    {
                        done.SetException(e);
                    }
                }
            })
            { IsBackground = true, Name = "UI thread" }.Start();
        }

        /// <summary>
        /// Queues the callback on the UI thread; the task ends once it has run. Every caller asks
        /// for the same priority, so the queue keeps the order given.
        /// </summary>
        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            // The caller resumes off the UI thread, which stays free for the next callback.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add((agileCallback, done));
            return done.Task;
        }
    }
}
