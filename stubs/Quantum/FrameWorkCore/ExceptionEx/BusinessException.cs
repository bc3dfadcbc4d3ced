// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: the
// exception a business rule throws, with an optional message code that callers copy into their results.
namespace Quantum.FrameWorkCore.ExceptionEx
{
    using global::System;

    public class BusinessException : global::System.Exception
    {
        public BusinessException(string message)
            : base(message)
        {
        }

        public BusinessException(string message, string messsageCode)
            : base(message)
        {
            this.MesssageCode = messsageCode;
        }

        /// <summary>A business error with a numeric message code (kept as its text in <see cref="MesssageCode"/>).</summary>
        public BusinessException(string message, int messsageCode)
            : base(message)
        {
            this.MesssageCode = messsageCode.ToString();
        }

        /// <summary>The code of the message (such as "PT000001"); null when none was given.</summary>
        public string MesssageCode { get; set; }

        /// <summary>Throws the exception that <paramref name="exception"/> makes when <paramref name="condition"/> is false.</summary>
        public static void Assert(Func<bool> condition, Func<global::System.Exception> exception)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));
            if (!condition())
                throw exception?.Invoke() ?? new BusinessException("Assert failed");
        }
    }
}
