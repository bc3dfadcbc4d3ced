// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.Language), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.Language
{
    using global::System;

    public class SingleInstancePerOraganizationAttribute : Attribute
    {
    }
}
