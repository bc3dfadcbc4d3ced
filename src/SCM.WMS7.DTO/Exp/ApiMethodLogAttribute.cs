using System;

namespace SCM.WMS7.DTO.Exp
{
    public class ApiMethodLogAttribute : Attribute
    {
    }
}
