// Stand-in for the maker's framework (Quantum.FrameworkCore.Infrastructure), which can't be had: declared from its uses in src/.
using System;

namespace Quantum.FrameworkCore.Infrastructure
{
    public class GalaAppException : Exception
    {
    }
}
