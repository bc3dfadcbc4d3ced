// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>How a condition compares, after the many spellings of QueryMethod are folded.</summary>
    public enum CompareKind
    {
        Skip,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains,
        NotContains,
        StartsWith,
        EndsWith,
        In,
        NotIn,
        IsNull,
        IsNotNull,
        NullOrEmpty,
    }
}
