/*
 * Lets Dapper read nullable DateTime columns that MySQL may return as MySqlDateTime or as text,
 * and writes them as plain parameter values.
 */
using Dapper;
using MySql.Data.Types;
using System;
using System.Data;

namespace SCM.WMS7.Service.Common.Dapper
{
    public class NullableDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
    {
        public override DateTime? Parse(object value)
        {
            if (value is MySqlDateTime)
            {
                return ((MySqlDateTime)value).GetDateTime();
            }

            if (value is string valueStr)
            {
                if (DateTime.TryParse(valueStr, out DateTime result))
                {
                    return result;
                }
                else
                {
                    // Text that does not parse becomes DateTime.MinValue, not null.
                    return DateTime.MinValue;
                }
            }

            // A boxed DateTime or null casts directly; a value of any other type throws
            // InvalidCastException.
            return (DateTime?)value;
        }
        public override void SetValue(IDbDataParameter parameter, DateTime? value)
        {
            parameter.Value = value;
        }
    }
}
