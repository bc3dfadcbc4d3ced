/*
 * An Exception subclass that adds no members; its three constructors forward the message and inner
 * exception to System.Exception, so callers can catch it by type.
 */
using System;

namespace SCM.WMS7.DTO.Interface
{
    public class BusiException : global::System.Exception
    {
        public BusiException()
        {
        }

        public BusiException(string message)
            : base(message)
        {
        }

        public BusiException(string message, global::System.Exception innerException)
            : base(message, innerException)
        {
        }


    }
}
