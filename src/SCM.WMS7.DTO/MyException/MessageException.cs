using System;

namespace SCM.WMS7.DTO.MyException
{
    /// <summary>An error reported to the caller as a message with its code (a CarrierExceptionCode).</summary>
    public class MessageException : global::System.Exception
    {
        public MessageException()
        {
        }

        public MessageException(string message) : base(message)
        {
        }

        public MessageException(string message, string code) : base(message)
        {
            Code = code;
        }

        /// <summary>The error code (a CarrierExceptionCode value).</summary>
        public string Code { get; set; }
    }
}
