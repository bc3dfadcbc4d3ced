using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;

namespace SCM.WMS7.Service.Common
{
    public class DbProviderFactory
    {
        DatabaseFacade _db;
        public DbParameter CreateDbParameter(string name, object val)
        {
            if (_db.IsMySql())
            {
                return new global::MySql.Data.MySqlClient.MySqlParameter(name, val);
            }
            return null;
        }
    }
}
