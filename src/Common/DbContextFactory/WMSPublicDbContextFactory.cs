/*
 * Holds two database context helpers. WMSPublicSwitchDbContextFactory resolves
 * ISwitchDbContextFactory from the work context on each Switch call and forwards the warehouse
 * configuration to it. WMSPublicDbContextFactory builds an scmwmsContext in Init. If the warehouse
 * DTO names a database, the context gets a connection to that warehouse's server and database.
 * Otherwise it falls back to the default public database. GetDBContext returns null until Init has
 * run.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Entity;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using System;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DbContextFactory
{
    /// <summary>
    /// Switches the work context's database to a warehouse's.
    /// </summary>
    public class WMSPublicSwitchDbContextFactory:IPublicSwitchDbContextFactory
    {
        private IWmsWorkContext _container;

        public WMSPublicSwitchDbContextFactory(IWmsWorkContext container) {
            _container = container;
        }

        /// <summary>
        /// The work context's warehouse configuration, database factory and warehouse become the
        /// warehouse's (see ISwitchDbContextFactory).
        /// </summary>
        public void Switch(wh_config whModel)
        {
            // The switch factory is resolved on every call rather than cached, so the current
            // registration in the work context is used.
            _container.Resolve<SCM.WMS7.Service.Tools.ISwitchDbContextFactory>().Switch(whModel);
        }
    }
    public class WMSPublicDbContextFactory : IDbContextFactory
    {
        private scmwmsContext Connection { get; set; }
        public System.Data.Common.DbConnection DbConnection { get; private set; }

        public void Init(WHConfigQueryDTO whModel)
        {
            // A DTO with an empty WH_DATABASE is treated the same as a null DTO and falls back to
            // the default context.
            if (whModel != null && !String.IsNullOrEmpty(whModel.WH_DATABASE))
            {
                Connection = new scmwmsContext();
                // The character set is either exactly utf8mb4 or utf8. For example, utf8mb4 is
                // kept, while UTF8MB4, latin1 or an empty value all become utf8, because the
                // comparison is ordinal and case-sensitive.
                Connection.Connection = ConnectionManager.CreateConection(whModel.WH_SERVER, whModel.WH_DATABASE, whModel.WH_DB_LOGIN_ID, whModel.WH_DB_LOGIN_PWD, whModel.WH_DATABASE_TYPE, whModel.WH_DB_PORT, String.IsNullOrEmpty(whModel.WH_DB_CHARACTERSET) || whModel.WH_DB_CHARACTERSET != "utf8mb4" ? "utf8" : whModel.WH_DB_CHARACTERSET);
            }
            else {//默认公共库
                Connection = new scmwmsContext();
            }

            // DbConnection is taken from whichever context was built in the branch above.
            DbConnection = Connection.Database.GetDbConnection();
        }
        public DbContext GetDBContext()
        {
            return this.Connection;
        }
        public void Dispose()
        {
            this.Connection?.Dispose();
        }
    }
}
