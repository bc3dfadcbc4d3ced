/*
 * Declares NoLogAttribute, an attribute class that carries no data.
 */
using System;

namespace SCM.WMS7.Service.Common.Extensions.InterceptorEx
{
    public class NoLogAttribute : Attribute
    {
    }
}
