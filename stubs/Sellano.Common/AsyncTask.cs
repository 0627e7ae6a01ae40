// Stands in for the maker's Sellano.Common library (actions run on their own thread with completion callbacks).
using System;
using System.Threading;
using NLog;

namespace Sellano.Common
{
    // Runs the action on a new thread whose ServerLoggingTarget.CurrentContext is the given context;
    // then OnTaskComplete(this, EventArgs.Empty), or OnTaskError(exception, EventArgs.Empty): the sender is the exception.
    public class AsyncTask : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Action _action;
        private readonly object _context;
        private readonly bool _background;
        private volatile bool _pending;
        private volatile bool _aborted;
        private Thread _thread;

        public event EventHandler OnTaskComplete;
        public event EventHandler OnTaskError;

        public AsyncTask(Action action, EventHandler onComplete, EventHandler onError, object context, bool background)
        {
            _action = action;
            _context = context;
            _background = background;
            if (onComplete != null) OnTaskComplete += onComplete;
            if (onError != null) OnTaskError += onError;
        }

        public void StartTask()
        {
            _aborted = false;
            _pending = true;
            _thread = new Thread(Run) { IsBackground = _background, Name = "AsyncTask" };
            _thread.Start();
        }

        // True while the action runs.
        public bool isTaskPending()
        {
            return _pending;
        }

        // No callbacks fire after this; the thread is aborted where the runtime supports it.
        public void AbortTask()
        {
            _aborted = true;
            var thread = _thread;
            if (!_pending || thread == null || thread == Thread.CurrentThread) return;
            try
            {
                thread.Abort();
            }
            catch (PlatformNotSupportedException) { }
            catch (ThreadStateException) { }
        }

        // Detaches the callbacks.
        public void Dispose()
        {
            OnTaskComplete = null;
            OnTaskError = null;
        }

        private void Run()
        {
            ServerLoggingTarget.CurrentContext = _context;
            Exception error = null;
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                _pending = false;
            }
            if (_aborted) return;
            try
            {
                if (error != null) OnTaskError?.Invoke(error, EventArgs.Empty);
                else OnTaskComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Task callback failed.");
            }
        }
    }

    // The same as AsyncTask, for tasks that carry no logging context.
    public class AsyncTaskPool : AsyncTask
    {
        public AsyncTaskPool(Action action, EventHandler onComplete, EventHandler onError, bool background)
            : base(action, onComplete, onError, null, background) { }
    }
}
