// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionHandling.Exceptions.BaseExceptions), which can't be had: declared from its uses in src/.
using System;

namespace Quantum.FrameWorkCore.ExceptionHandling.Exceptions.BaseExceptions
{
    public class ServiceClassAttribute : Attribute
    {
    }
}
