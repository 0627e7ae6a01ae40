// Stands in for the maker's Sellano.Common library (logging set-up and the server logging path).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Sellano.Common
{
    public class LogMessage
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; }
        public object Context { get; set; }
    }

    public interface ILogSink
    {
        void WriteLog(LogMessage[] messages);
    }

    public static class SellanoApplication
    {
        // Sets NLog up in code (console Info+, server target all levels) when no NLog.config gives a configuration.
        public static void OnAppStart()
        {
            LogManager.Setup().SetupExtensions(e => e.RegisterTarget<ServerLoggingTarget>("ServerLogging"));
            var given = LogManager.Configuration;
            if (given != null && given.AllTargets.Count > 0) return;

            var config = new LoggingConfiguration();
            var console = new ConsoleTarget("console")
            {
                Layout = "${longdate} ${level:uppercase=true} ${logger:shortName=true} ${message}${onexception:inner= ${exception:format=tostring}}"
            };
            config.AddRule(LogLevel.Info, LogLevel.Fatal, console);
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, new ServerLoggingTarget("server"));
            LogManager.Configuration = config;
        }

        public static void OnAppTerminate()
        {
            LogManager.Flush();
            AsyncLogger.Instance.Flush();
            LogManager.Shutdown();
        }
    }

    // Forwards log events at or above the level, and all events of selectively traced endpoints, to AsyncLogger.
    // Not to be wrapped in an async wrapper: CurrentContext is read on the logging thread.
    [Target("ServerLogging")]
    public sealed class ServerLoggingTarget : Target
    {
        [ThreadStatic] private static object _currentContext;
        private static volatile LogLevel _level = LogLevel.Info;
        private static volatile HashSet<string> _tracedContexts = new HashSet<string>();

        // The endpoint id (boxed long) the current thread works for, or null.
        public static object CurrentContext
        {
            get { return _currentContext; }
            set { _currentContext = value; }
        }

        public ServerLoggingTarget() { }

        public ServerLoggingTarget(string name)
        {
            Name = name;
        }

        public static void SetLevel(string levelName)
        {
            try
            {
                _level = LogLevel.FromString(levelName);
            }
            catch (ArgumentException)
            {
                _level = LogLevel.Info;
            }
        }

        // Comma separated endpoint ids whose every log event goes to the server.
        public static void SetSelectiveTracing(string endpointIds)
        {
            _tracedContexts = new HashSet<string>((endpointIds ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (AsyncLogger.InSink) return;
            var context = _currentContext;
            if (logEvent.Level < _level && (context == null || !_tracedContexts.Contains(Convert.ToString(context)))) return;

            var message = logEvent.FormattedMessage;
            if (logEvent.Exception != null) message += " " + logEvent.Exception;
            AsyncLogger.Instance.Enqueue(new LogMessage
            {
                Type = logEvent.Level.Name,
                Message = message,
                Time = logEvent.TimeStamp,
                Context = context
            });
        }
    }

    // A queue and a background thread that hand batches of messages to the Sink.
    public sealed class AsyncLogger
    {
        private const int MaxQueued = 10000;
        private const int MaxBatch = 200;
        private static readonly AsyncLogger instance = new AsyncLogger();
        [ThreadStatic] private static bool _inSink;
        private readonly Queue<LogMessage> _queue = new Queue<LogMessage>();
        private ILogSink _sink;
        private bool _busy;

        public static AsyncLogger Instance
        {
            get { return instance; }
        }

        // True on the logger's own thread: what the sink logs is not fed back.
        public static bool InSink
        {
            get { return _inSink; }
        }

        public ILogSink Sink
        {
            get { return _sink; }
            set
            {
                lock (_queue)
                {
                    _sink = value;
                    Monitor.PulseAll(_queue);
                }
            }
        }

        private AsyncLogger()
        {
            new Thread(Run) { IsBackground = true, Name = "AsyncLogger" }.Start();
        }

        public void Enqueue(LogMessage message)
        {
            if (_inSink) return;
            lock (_queue)
            {
                if (_queue.Count >= MaxQueued) _queue.Dequeue();
                _queue.Enqueue(message);
                Monitor.PulseAll(_queue);
            }
        }

        // Waits (at most timeoutMs) until the queue is empty and the sink is idle.
        public void Flush(int timeoutMs = 5000)
        {
            if (_inSink) return;
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_queue)
            {
                while ((_queue.Count > 0 || _busy) && _sink != null)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) break;
                    Monitor.Wait(_queue, left);
                }
            }
        }

        private void Run()
        {
            _inSink = true;
            while (true)
            {
                LogMessage[] batch;
                ILogSink sink;
                lock (_queue)
                {
                    _busy = false;
                    Monitor.PulseAll(_queue);
                    while (_queue.Count == 0 || _sink == null) Monitor.Wait(_queue);
                    batch = new LogMessage[Math.Min(_queue.Count, MaxBatch)];
                    for (int i = 0; i < batch.Length; i++) batch[i] = _queue.Dequeue();
                    sink = _sink;
                    _busy = true;
                }
                try
                {
                    sink.WriteLog(batch);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("AsyncLogger: the log sink failed: " + ex.Message);
                }
            }
        }
    }
}
