/*
 * Translates QueryMethod values into SQL operator text and into the symbolic operators of the
 * dynamic search, and compares two decimals by a QueryMethod. The symbols match the ToOp mapping
 * in EnumerableExtensions for the members both cover, and NotContains is added here.
 */
using System;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    internal static class QueryMethodExtensions
    {
        public static string GetSqlOp(this QueryMethod method)
        {
            switch (method)
            {
                case QueryMethod.Equal: return "=";
                case QueryMethod.NotEqual: return "!=";
                case QueryMethod.GT: return ">";
                case QueryMethod.GTE: return ">=";
                case QueryMethod.LT: return "<";
                case QueryMethod.LTE: return "<=";
                case QueryMethod.In: return "IN";
                case QueryMethod.NotIn: return "NOT IN";
                // Only the operator text is returned; any wildcard for LIKE has to be in the
                // value.
                case QueryMethod.Contains: return "LIKE";
                case QueryMethod.NotContains: return "NOT LIKE";
                // Methods not listed, such as StartWith, throw NotImplementedException with a
                // localized message.
                default: throw new NotImplementedException(C.R($"{method}未实现对应的SerachMethod"));
            }
        }

        public static string ToSerachMethod(this QueryMethod method)
        {
            switch (method)
            {
                case QueryMethod.Equal: return "==";
                case QueryMethod.NotEqual: return "<>";
                case QueryMethod.GT: return ">";
                case QueryMethod.GTE: return "≥";
                case QueryMethod.LT: return "<";
                case QueryMethod.LTE: return "≤";
                case QueryMethod.In: return "IN";
                case QueryMethod.NotIn: return "NOTIN";
                case QueryMethod.Contains: return "⊂";
                case QueryMethod.NotContains: return "⊄";
                default: throw new NotImplementedException(C.R($"{method}未实现对应的SerachMethod"));
            }
        }

        public static bool Compare(this QueryMethod method, decimal qty1, decimal qty2)
        {
            switch (method)
            {
                case QueryMethod.Equal: return qty1 == qty2;
                case QueryMethod.NotEqual: return qty1 != qty2;
                case QueryMethod.GT: return qty1 > qty2;
                case QueryMethod.GTE: return qty1 >= qty2;
                case QueryMethod.LT: return qty1 < qty2;
                case QueryMethod.LTE: return qty1 <= qty2;
                // Unlike the two mappers above, unsupported methods return false here instead of
                // throwing.
                default: return false;
            }
        }
    }
}
