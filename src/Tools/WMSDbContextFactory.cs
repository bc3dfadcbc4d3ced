/*
 * Builds a scmwmsContext connected to one warehouse database described by a config record. It
 * exposes both the context and its underlying DbConnection. Init must run before GetDBContext;
 * until then, or after Init with a null model, the context stays unset and GetDBContext returns
 * null. Dispose releases the context if one was created.
 */
using Quantum.Framework.Core.Extensions;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common;
using SCM.WMS7.Common.AES;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Common;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// WMS业务数据库工厂类
    /// </summary>
    public class WMSDbContextFactory : IDbContextFactory
    {
        #region  属性

        private scmwmsContext Connection { get; set; }
        public DbConnection DbConnection { get; private set; }

        #endregion

        #region  方法
        public void Init(WHConfigQueryDTO whModel)
        {
            if (whModel == null)
            {
                // A null model leaves any previously created context and connection in place.
                return;
            }

            Connection = new scmwmsContext();
            Connection.Connection = ConnectionManager.CreateConection(
                whModel.WH_SERVER,
                whModel.WH_DATABASE,
                whModel.WH_DB_LOGIN_ID,
                whModel.WH_DB_LOGIN_PWD,
                whModel.WH_DATABASE_TYPE,
                whModel.WH_DB_PORT,
                string.IsNullOrEmpty(whModel.WH_DB_CHARACTERSET) || whModel.WH_DB_CHARACTERSET != "utf8mb4" ? "utf8" : whModel.WH_DB_CHARACTERSET);

            // DbConnection is taken from the context just created, so it always belongs to the
            // latest Init.
            DbConnection = Connection.Database.GetDbConnection();
        }

        public DbContext GetDBContext()
        {
            return Connection;
        }

        public void Dispose()
        {
            Connection?.Dispose();
        }
        #endregion
    }
}
