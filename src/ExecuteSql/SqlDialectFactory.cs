/*
 * Chooses a date-formatting dialect from the context's database provider: Oracle gets to_date
 * wrapping, SQL Server throws NotImplementedException, and every other provider falls back to
 * MySqlDialect's pass-through.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace SCM.WMS7.Service.ExecuteSql
{
    public class SqlDialectFactory
    {
        public static ISqlDialect CreateInstance(DbContext dbContext)
        {
            if (dbContext.Database.IsOracle())
            {
                return new OracleSqlDialect();
            }
            else if (dbContext.Database.IsSqlServer())
            {
                throw new NotImplementedException("SqlConnection not support");
            }
            else
            {
                return new MySqlDialect();
            }
        }
    }
}
