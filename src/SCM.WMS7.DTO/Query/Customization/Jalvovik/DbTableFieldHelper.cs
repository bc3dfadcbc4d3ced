using System;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public static class DbTableFieldHelper
    {
        /// <summary>The column (property) name a selector such as <c>k => k.CASE_ID</c> names.</summary>
        public static string GetFieldName<T>(Expression<Func<T, object>> field)
        {
            var body = field.Body is UnaryExpression unary ? unary.Operand : field.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
