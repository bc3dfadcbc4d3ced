// Stand-in for the maker's framework (Quantum.Framework.WebApp.RestApi), which can't be had: holds a query
// condition written as a lambda, to hand on as an expression tree.
namespace Quantum.Framework.WebApp.RestApi
{
    using global::System;
    using global::System.Linq.Expressions;

    public class LambdaExpContainer<T>
    {
        private readonly Expression<Func<T, bool>> expression;

        public LambdaExpContainer(Expression<Func<T, bool>> expression)
        {
            this.expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        public Expression<Func<T, bool>> GetExpression()
        {
            return expression;
        }
    }
}
