using System;

namespace SCM.WMS7.DTO.Interface
{
    public class BusiException : System.Exception
    {
    }
}
