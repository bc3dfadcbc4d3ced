using System;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public static class GenericHelper
    {
        /// <summary>The name of the member a selector such as <c>n => n.LINE_ID</c> names.</summary>
        public static string GetMemberName<T>(Expression<Func<T, object>> member)
        {
            var body = member.Body is UnaryExpression unary ? unary.Operand : member.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
