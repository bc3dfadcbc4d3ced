/*
 * Exception subtype that declares no constructor of its own, so only the implicit parameterless
 * one exists.
 */
using System;

namespace SCM.WMS7.DTO.Base.Output
{
    public class WarnException : global::System.Exception
    {
    }
}
