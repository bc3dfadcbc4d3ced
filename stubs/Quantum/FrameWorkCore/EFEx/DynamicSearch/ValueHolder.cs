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

    internal sealed class ValueHolder<TValue>
    {
        public ValueHolder(TValue value)
        {
            Value = value;
        }

        public TValue Value { get; }
    }
}
