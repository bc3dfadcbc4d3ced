// Stand-in for the maker's framework (Quantum.FrameWorkCore.Log), which can't be had: the log writer
// of src/. Writes through Microsoft.Extensions.Logging when the host hands over a logger factory
// (LogEx.LoggerFactory), else to the console. A transaction id flows with the async call (AsyncLocal)
// and is written in front of each message.
namespace Quantum.FrameWorkCore.Log
{
    using global::System;
    using global::System.Threading;
    using global::Microsoft.Extensions.Logging;

    public static class LogEx
    {
        private static readonly AsyncLocal<string> transactionId = new AsyncLocal<string>();
        private static readonly object consoleLock = new object();
        private static ILoggerFactory loggerFactory;
        private static ILogger logger;
        private static ILogger businessLogger;

        /// <summary>The factory the logs go to; null writes to the console.</summary>
        public static ILoggerFactory LoggerFactory
        {
            get { return loggerFactory; }
            set
            {
                loggerFactory = value;
                logger = value?.CreateLogger("Quantum.LogEx");
                businessLogger = value?.CreateLogger("Quantum.LogEx.Business");
            }
        }

        /// <summary>The transaction id of the current call flow; one is made when none is set.</summary>
        public static string GetTransactionId()
        {
            var id = transactionId.Value;
            if (string.IsNullOrEmpty(id))
            {
                id = GetNewTransactionId();
                transactionId.Value = id;
            }
            return id;
        }

        /// <summary>Sets the transaction id of the current call flow (null or blank clears it).</summary>
        public static void SetTransactionId(string id)
        {
            transactionId.Value = string.IsNullOrWhiteSpace(id) ? null : id;
        }

        /// <summary>A new transaction id (a GUID without dashes); the current one is not changed.</summary>
        public static string GetNewTransactionId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static void LogInfo(this string message, params object[] args)
        {
            Write(LogLevel.Information, null, Format(message, args), null);
        }

        public static void LogDebug(this string message, params object[] args)
        {
            Write(LogLevel.Debug, null, Format(message, args), null);
        }

        public static void LogWarning(this string message, params object[] args)
        {
            Write(LogLevel.Warning, null, Format(message, args), null);
        }

        public static void LogError(this string message)
        {
            Write(LogLevel.Error, null, message, null);
        }

        public static void LogError(this Exception ex)
        {
            Write(LogLevel.Error, null, ex?.Message, ex);
        }

        public static void LogError(this string message, Exception ex)
        {
            Write(LogLevel.Error, null, message, ex);
        }

        /// <summary>Writes the exception with the text before it, at error level.</summary>
        public static void LogFullException(this Exception ex, string message)
        {
            Write(LogLevel.Error, null, message, ex);
        }

        /// <summary>Writes the exception with the text before it, at error level.</summary>
        public static void LogFullException(this string message, Exception ex)
        {
            Write(LogLevel.Error, null, message, ex);
        }

        /// <summary>A business log line (the business category), under the current transaction id.</summary>
        public static void LogBusiness(string message)
        {
            Write(LogLevel.Information, null, message, null, business: true);
        }

        /// <summary>A business log line under the given transaction id.</summary>
        public static void LogBusinessByID(string id, string message)
        {
            Write(LogLevel.Information, id, message, null, business: true);
        }

        /// <summary>
        /// An information line under the given transaction id. <paramref name="isBusiness"/> writes it to
        /// the business category; <paramref name="setCurrent"/> also makes the id the current one.
        /// </summary>
        public static void LogInfoByTransactionId(string message, string id, bool setCurrent = false, bool isBusiness = false)
        {
            if (setCurrent)
                SetTransactionId(id);
            Write(LogLevel.Information, id, message, null, isBusiness);
        }

        private static string Format(string message, object[] args)
        {
            if (message == null || args == null || args.Length == 0)
                return message;
            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                return message + " " + string.Join(", ", args);
            }
        }

        private static void Write(LogLevel level, string id, string message, Exception ex, bool business = false)
        {
            var tid = string.IsNullOrEmpty(id) ? GetTransactionId() : id;
            var target = business ? businessLogger : logger;
            if (target != null)
            {
                target.Log(level, 0, ex, "[{TransactionId}] {Message}", tid, message);
                return;
            }
            lock (consoleLock)
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{tid}]{(business ? " business" : "")} {message}";
                if (ex != null)
                    line += Environment.NewLine + ex;
                if (level >= LogLevel.Error)
                    Console.Error.WriteLine(line);
                else
                    Console.WriteLine(line);
            }
        }
    }
}
