// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Service), which can't be had: the
// logger an application service reaches through BaseService.Logger; every line goes to the framework log (LogEx).
namespace Quantum.FrameWorkCore.BaseClass.Service
{
    using global::System;
    using global::Quantum.FrameWorkCore.Log;

    public class ServiceLogger
    {
        private readonly string source;

        public ServiceLogger(string source)
        {
            this.source = source;
        }

        /// <summary>An information line.</summary>
        public void LogInformation(string message)
        {
            LogEx.LogInfoByTransactionId(Prefix(null) + message, null);
        }

        /// <summary>An information line under a title.</summary>
        public void Info(string message, string title = null)
        {
            LogEx.LogInfoByTransactionId(Prefix(title) + message, null);
        }

        /// <summary>An error line for the exception.</summary>
        public void LogError(Exception ex)
        {
            LogEx.LogError(Prefix(null) + ex?.Message, ex);
        }

        /// <summary>An error line.</summary>
        public void LogError(string message)
        {
            LogEx.LogError(Prefix(null) + message);
        }

        /// <summary>
        /// A line at the given level (Debug, Information, Warning, Error; information when unknown) with
        /// the data (text as is, anything else as JSON) under a title and a sub-title.
        /// </summary>
        public void LogMessage(string level, object data, string title, string subTitle)
        {
            var text = data as string ?? global::Newtonsoft.Json.JsonConvert.SerializeObject(data);
            var message = Prefix(title) + (string.IsNullOrEmpty(subTitle) ? string.Empty : subTitle + ": ") + text;
            switch ((level ?? string.Empty).ToLowerInvariant())
            {
                case "debug":
                    LogEx.LogDebug(message);
                    break;
                case "warning":
                    LogEx.LogWarning(message);
                    break;
                case "error":
                    LogEx.LogError(message);
                    break;
                default:
                    LogEx.LogInfoByTransactionId(message, null);
                    break;
            }
        }

        private string Prefix(string title)
        {
            var head = string.IsNullOrEmpty(title) ? source : source + " " + title;
            return string.IsNullOrEmpty(head) ? string.Empty : "[" + head + "] ";
        }
    }
}
