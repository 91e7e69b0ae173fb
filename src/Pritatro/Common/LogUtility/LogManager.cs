/*
 * Light logging over System.Diagnostics.Trace. LoggerUtil starts a stopwatch for each label on the
 * calling thread. Logger.Performance later writes how long that label has run, so the label must
 * be set on the thread that logs it, or the time shows as 0. LogManager hands out one Logger per
 * name, created on first request under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// Start times of the labels that performance log lines measure, per thread.
    /// </summary>
    public static class LoggerUtil
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, which is null until that thread sets
        /// a label. A field initializer would run for one thread only, which is why the null check
        /// below is needed.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, Stopwatch> _labels;

        public static void SetTimeStampLabel(string label)
        {
            if (_labels == null)
            {
                _labels = new Dictionary<string, Stopwatch>();
            }
            // Setting a label again restarts its timing from zero.
            _labels[label] = Stopwatch.StartNew();
        }

        internal static long ElapsedMilliseconds(string label)
        {
            Stopwatch watch;
            // An unknown label, or one set on another thread, reads as 0 ms.
            return _labels != null && _labels.TryGetValue(label, out watch) ? watch.ElapsedMilliseconds : 0;
        }
    }

    /// <summary>
    /// A named logger writing to System.Diagnostics.Trace.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        internal Logger(string name)
        {
            _name = name;
        }

        public void Performance(string label, string message = "")
        {
            // Example: the logger "RPPerformance" with label "Read", 42 ms after the label was
            // set, writes "RPPerformance Read: 42 ms " followed by the message.
            Trace.WriteLine(string.Format("{0} {1}: {2} ms {3}", _name, label, LoggerUtil.ElapsedMilliseconds(label), message));
        }

        public void Error(string format, params object[] args)
        {
            // With no args the format is written as it is, so braces in it are not read as
            // placeholders.
            Trace.TraceError(_name + ": " + (args.Length > 0 ? string.Format(format, args) : format));
        }
    }

    public static class LogManager
    {
        private static readonly Dictionary<string, Logger> Loggers = new Dictionary<string, Logger>();

        public static Logger GetLogger(string name)
        {
            // The lock makes concurrent callers with the same name share one Logger instead of
            // racing on Add.
            lock (Loggers)
            {
                Logger logger;
                if (!Loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name);
                    Loggers.Add(name, logger);
                }
                return logger;
            }
        }
    }

    /// <summary>
    /// Notes about the traffic on a port.
    /// </summary>
    public static class TransportLogger
    {
        public static void WriteInfo(string portName, string message)
        {
            Trace.TraceInformation("{0}: {1}", portName, message);
        }
    }
}
