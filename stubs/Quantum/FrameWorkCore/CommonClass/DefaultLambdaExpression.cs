// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonClass), which can't be had: builds a query
// condition x => x.P1 == v1 && x.P2 == v2 ... from property/value pairs.
namespace Quantum.FrameWorkCore.CommonClass
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq.Expressions;
    using global::System.Reflection;

    public class DefaultLambdaExpression<T>
    {
        private readonly List<KeyValuePair<PropertyInfo, object>> conditions = new List<KeyValuePair<PropertyInfo, object>>();

        /// <summary>Adds "property == value" (the value converted to the property's type).</summary>
        public DefaultLambdaExpression<T> Append(PropertyInfo property, object value)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            conditions.Add(new KeyValuePair<PropertyInfo, object>(property, value));
            return this;
        }

        /// <summary>The conditions joined with AND; with none, x => true.</summary>
        public Expression<Func<T, bool>> GetExpression()
        {
            var x = Expression.Parameter(typeof(T), "x");
            Expression body = null;
            foreach (var c in conditions)
            {
                var member = Expression.Property(x, c.Key);
                var equal = Expression.Equal(member, Expression.Constant(ConvertTo(c.Value, c.Key.PropertyType), c.Key.PropertyType));
                body = body == null ? equal : Expression.AndAlso(body, equal);
            }
            return Expression.Lambda<Func<T, bool>>(body ?? Expression.Constant(true), x);
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, global::System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
