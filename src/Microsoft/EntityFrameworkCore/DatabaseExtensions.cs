/*
 * Adds raw SQL queries to an EF Core DatabaseFacade through Dapper, run on the context's own
 * connection and inside its current transaction when there is one. Placeholders {0}, {1}, … in the
 * SQL are rewritten to parameters @IN0, @IN1, … so values are bound, not pasted into the text.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore
{
    public static class DatabaseExtensions
    {
        /// <summary>
        /// 执行SQL查询
        /// </summary>
        public static IEnumerable<T> SqlQuery<T>(this DatabaseFacade database, string sqlString, object param = null)
        {
            // The rewrite happens only when "{0}" occurs after position 0; otherwise the SQL and
            // param go to Dapper unchanged, so param can then be an anonymous object with named
            // parameters.
            if (sqlString.IndexOf("{0}") > 0)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@IN0", param);
                // string.Format replaces every "{0}" with "@IN0", so the one value can be used
                // several times; any other brace pair in the SQL makes Format throw a
                // FormatException.
                sqlString = string.Format(sqlString, "@IN0");
                param = parameters;
            }

            return database.GetDbConnection().Query<T>(sqlString, param, database.CurrentTransaction?.GetDbTransaction());
        }

        /// <summary>
        /// 执行SQL查询，参数按顺序替换占位符
        /// </summary>
        public static IEnumerable<T> SqlQuery<T>(this DatabaseFacade database, string sqlString, params object[] param)
        {
            // With no arguments (none, or null as in SqlQuery<T>(sql, null)), parameters stays null and the SQL is sent
            // unformatted, so literal braces in it survive.
            DynamicParameters parameters = null;
            if (param != null && param.Length != 0)
            {
                parameters = new DynamicParameters();
                // For three arguments the names are "@IN0", "@IN1", "@IN2", so "A={0} AND B={2}"
                // becomes "A=@IN0 AND B=@IN2" and each name is bound to the argument at the same
                // index.
                string[] names = Enumerable.Range(0, param.Length).Select(x => string.Format("@IN{0}", x)).ToArray();
                sqlString = string.Format(sqlString, names);
                for (int i = 0; i < param.Length; i++)
                {
                    parameters.Add(names[i], param[i]);
                }
            }

            return database.GetDbConnection().Query<T>(sqlString, parameters, database.CurrentTransaction?.GetDbTransaction());
        }
    }
}
