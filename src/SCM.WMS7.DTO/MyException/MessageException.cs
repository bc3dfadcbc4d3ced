using System;

namespace SCM.WMS7.DTO.MyException
{
    public class MessageException : global::System.Exception
    {
    }
}
