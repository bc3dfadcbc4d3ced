/*
 * A template function that yields its value as text on each call.
 */
using System;

namespace SCM.WMS7.Service.Common.ParseTemplate
{
    public interface ISystemFunction
    {
        String GetData();
    }
}
