/*
 * Supplies a database context cloned from the injected scmwmsContext through
 * CloneUsingSameConnection, and exposes that clone's connection. Init replaces both the held
 * context and DbConnection. Dispose disposes the held clone, if any.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.DbContextFactory
{
    public class WMSCloneDbContextFactory:IDbContextFactory
    {

        private scmwmsContext Context { get; set; }
        public System.Data.Common.DbConnection DbConnection { get; private set; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="content"></param>
        public WMSCloneDbContextFactory(scmwmsContext content)
        {
            Init(content);
        }

        public void Init(scmwmsContext content)
        {
            // DbConnection is read from the clone, so it is the connection the clone was built on.
            Context = content.CloneUsingSameConnection();
            DbConnection = Context.Database.GetDbConnection();
        }

        public DbContext GetDBContext()
        {
            return this.Context;
        }
        public void Dispose()
        {
            this.Context?.Dispose();
        }
    }
}
