// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: declared from its uses in src/.
using System;

namespace Quantum.FrameWorkCore.ExceptionEx
{
    public class EFConcurrencyException : Exception
    {
    }
}
