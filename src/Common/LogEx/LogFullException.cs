using System;

namespace SCM.WMS7.Service.Common.LogEx
{
    public class LogFullException : Exception
    {
    }
}
