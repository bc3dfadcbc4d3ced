/*
 * Rewrites expression trees by calling a callback on every node of type TExpression and letting it
 * return a replacement node. The extension methods create one visitor per call and cast the result
 * back to the caller's expression type. A replacement is made before the node's children are
 * visited, so the children of the returned node are visited and rewritten too.
 */
using System;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    internal static class ExpressionVisitorExtensions
    {
        public static Expression Visit<TExpression>(this Expression expression, Func<TExpression, Expression> visitor) where TExpression : Expression
        {
            return ExpressionVisitor<TExpression>.Visit(expression, visitor);
        }

        public static TReturn Visit<TExpression, TReturn>(this TReturn expression, Func<TExpression, Expression> visitor) where TExpression : Expression where TReturn : Expression
        {
            // The cast throws if the callback replaces the root with a node of another type.
            return (TReturn)ExpressionVisitor<TExpression>.Visit(expression, visitor);
        }

        public static Expression<TDelegate> Visit<TExpression, TDelegate>(this Expression<TDelegate> expression, Func<TExpression, Expression> visitor) where TExpression : Expression
        {
            return ExpressionVisitor<TExpression>.Visit(expression, visitor);
        }
    }

    internal class ExpressionVisitor<TExpression> : ExpressionVisitor where TExpression : Expression
    {
        private readonly Func<TExpression, Expression> _visitor;

        public ExpressionVisitor(Func<TExpression, Expression> visitor)
        {
            _visitor = visitor;
        }

        public override Expression Visit(Expression expression)
        {
            if (expression is TExpression && _visitor != null)
            {
                // The node is swapped before base.Visit, so base.Visit walks the replacement and
                // not the original.
                expression = _visitor(expression as TExpression);
            }

            return base.Visit(expression);
        }

        public static Expression Visit(Expression expression, Func<TExpression, Expression> visitor)
        {
            return new ExpressionVisitor<TExpression>(visitor).Visit(expression);
        }

        public static Expression<TDelegate> Visit<TDelegate>(Expression<TDelegate> expression, Func<TExpression, Expression> visitor)
        {
            // Visiting a lambda returns a rebuilt Expression<TDelegate>, so the cast holds unless
            // the callback replaces the root lambda itself.
            return (Expression<TDelegate>)new ExpressionVisitor<TExpression>(visitor).Visit(expression);
        }
    }
}
