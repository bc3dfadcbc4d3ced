/*
 * Combines two predicate expression trees into one lambda over a single parameter. The result
 * stays an expression tree rather than a compiled delegate, so a query provider can still
 * translate it.
 */
using System;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Api
{
    public static class LinqExtensions
    {
        /// <summary>The condition that both <paramref name="left"/> and <paramref name="right"/> hold (either alone when the other is null).</summary>
        public static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            // When both inputs are null, this returns right, which is null.
            if (left == null) return right;
            if (right == null) return left;
            var parameter = left.Parameters[0];
            // Rebinds the right body to the left parameter; without this the new lambda would
            // refer to an unbound parameter and fail when compiled or translated. Example: x =>
            // x.A > 1 and y => y.B == 2 become x => x.A > 1 && x.B == 2.
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, rightBody), parameter);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression from;
            private readonly ParameterExpression to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                this.from = from;
                this.to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == from ? to : base.VisitParameter(node);
            }
        }
    }
}
