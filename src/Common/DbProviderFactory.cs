/*
 * Builds a DbParameter that matches the provider of the unit of work's database. Only a MySQL
 * database gets a MySqlParameter. For any other provider CreateDbParameter returns null, so the
 * caller receives no parameter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;

namespace SCM.WMS7.Service.Common
{
    public class DbProviderFactory
    {
        DatabaseFacade _db;

        /// <summary>The database of the work context's unit of work, whose provider the parameters are made for.</summary>
        public DbProviderFactory(UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork)
        {
            _db = unitOfWork.DataContext.Database;
        }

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
