/*
 * Defines an exception that takes only a message and passes it to the base Exception.
 */
using System;

namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class WarnInfoException : global::System.Exception
    {
        public WarnInfoException(string message) : base(message)
        {
        }
    }
}
