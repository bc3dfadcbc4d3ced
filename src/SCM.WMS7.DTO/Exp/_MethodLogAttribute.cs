using System;

namespace SCM.WMS7.DTO.Exp
{
    public class _MethodLogAttribute : Attribute
    {
    }
}
