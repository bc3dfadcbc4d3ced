// Stand-in for the maker's framework (Quantum.Framework.WebApp.RestApi), which can't be had: holds a query
// condition written as a lambda, to hand on as an expression tree; more conditions can be ANDed to it.
namespace Quantum.Framework.WebApp.RestApi
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;

    public class LambdaExpContainer<T>
    {
        private Expression<Func<T, bool>> expression;

        public LambdaExpContainer(Expression<Func<T, bool>> expression)
        {
            this.expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        public Expression<Func<T, bool>> GetExpression()
        {
            return expression;
        }

        /// <summary>ANDs "the property <paramref name="propertyName"/> is one of <paramref name="values"/>" to the condition.</summary>
        public void Contains(string propertyName, IEnumerable<string> values)
        {
            var property = typeof(T).GetProperty(propertyName)
                           ?? throw new ArgumentException($"{typeof(T).Name} has no property {propertyName}.", nameof(propertyName));
            var list = (values ?? Enumerable.Empty<string>()).ToList();
            var parameter = expression.Parameters[0];
            Expression member = Expression.Property(parameter, property);
            if (member.Type != typeof(string))
                member = Expression.Call(member, typeof(object).GetMethod(nameof(ToString), Type.EmptyTypes));
            var test = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), new[] { typeof(string) },
                Expression.Constant(list), member);
            expression = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(expression.Body, test), parameter);
        }
    }
}
