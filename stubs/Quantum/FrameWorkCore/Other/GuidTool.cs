// Stand-in for the maker's framework (Quantum.FrameWorkCore.Other), which can't be had: gives new unique ids.
using System;

namespace Quantum.FrameWorkCore.Other
{
    public static class GuidTool
    {
        /// <summary>A new unique id: a GUID as 32 hex digits.</summary>
        public static string Next() => Guid.NewGuid().ToString("N");
    }
}
