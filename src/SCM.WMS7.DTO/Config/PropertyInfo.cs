using System;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Config
{
    /// <summary>
    /// Property names of T taken from lambdas, so a name stays right when the property is renamed:
    /// PropertyInfo&lt;receipt&gt;.Name(p => p.RECEIPT_ID) is "RECEIPT_ID".
    /// </summary>
    public static class PropertyInfo<T>
    {
        public static string Name<TProperty>(Expression<Func<T, TProperty>> property)
        {
            Expression body = property.Body;
            while (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
            {
                body = unary.Operand;
            }
            if (body is MemberExpression member)
            {
                return member.Member.Name;
            }
            throw new global::System.ArgumentException("The expression is not a property access: " + property, nameof(property));
        }
    }
}
