/*
 * Turns one example object into a condition map keyed by property name, reading every public,
 * readable, non-indexed property through reflection. ClearFields and ReplaceFields take property
 * lambdas, reduce each to a member name, and record names to skip or rename. GetConditions applies
 * both lists, matching names without regard to case, so those calls must come before it to have
 * any effect. Null values and empty strings are skipped, leaving only filled-in fields as
 * conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    /// <summary>
    /// Query by example over the public properties of <typeparamref name="T"/>.
    /// </summary>
    public class ExpConditionImpl<T> : IExpCondition<T>
    {
        private readonly HashSet<string> _cleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ExpConditionImpl(T condition)
        {
            if (condition == null) throw new ArgumentNullException(nameof(condition));
            Condition = condition;
        }

        public T Condition { get; }

        public void ClearFields(params Expression<Func<T, object>>[] fields)
        {
            foreach (var field in fields) _cleared.Add(MemberName(field));
        }

        public void ReplaceFields(params (Expression<Func<T, object>> field, string name)[] fields)
        {
            foreach (var (field, name) in fields) _names[MemberName(field)] = name;
        }

        public IDictionary<string, object> GetConditions()
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || p.GetIndexParameters().Length > 0 || _cleared.Contains(p.Name)) continue;
                var value = p.GetValue(Condition);
                // Value-type properties are never null here, so an int 0 or a false bool still
                // becomes a condition.
                if (value == null || value is string s && s.Length == 0) continue;
                result[_names.TryGetValue(p.Name, out var name) ? name : p.Name] = value;
            }
            return result;
        }

        private static string MemberName(Expression<Func<T, object>> field)
        {
            Expression body = field.Body;
            // A lambda such as x => x.Qty on a value-type member is boxed to object, which wraps
            // the member access in a Convert node that is stripped here.
            if (body is UnaryExpression u && (u.NodeType == ExpressionType.Convert || u.NodeType == ExpressionType.ConvertChecked)) body = u.Operand;
            if (body is MemberExpression m) return m.Member.Name;
            throw new ArgumentException("The field must be a property of " + typeof(T).Name, nameof(field));
        }
    }
}
