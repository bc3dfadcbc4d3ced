/*
 * Moves the current scope onto another warehouse. Two overloads convert a warehouse info record or
 * a wh_config row into a WHConfigQueryDTO and delegate to the main Switch. That method updates the
 * scoped config, re-initialises the public database factory only when the database differs, and
 * sets the work context's warehouse id.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.Service.Tools.CacheKeys;
using Quantum.FrameWorkCore.Cache;

using SCM.RoleManage.DTO;
using System.ComponentModel.DataAnnotations.Schema;
using Quantum.FrameWorkCore.Extensions;

namespace SCM.WMS7.Service.Tools
{
    public class WMSSwitchDbContextFactory: ISwitchDbContextFactory
    {
        private Quantum.Framework.IWmsWorkContext _container;

        public WMSSwitchDbContextFactory(Quantum.Framework.IWmsWorkContext container)
        {
            this._container = container;
        }

        /// <summary>
        /// 切换到该仓库的数据库: 作用域内的仓库配置、数据库工厂和工作上下文的仓库都换成它.
        /// A scope already on that warehouse's database keeps its context (UnityTool.GetUnityContainer switches
        /// on every call), so the repositories and the unit of work made in it go on sharing one context.
        /// </summary>
        public void Switch(WHConfigQueryDTO whModel)
        {
            var scopedWh = _container.Resolve<WHConfigQueryDTO>();
            var factory = _container.Resolve<Quantum.FrameWorkCore.EFEx.IDbContextFactory>() as Common.DbContextFactory.WMSPublicDbContextFactory;
            // Only server and database names are compared; port, login and database type are not.
            // The factory must already hold a connection, so a factory that was never initialised
            // is always re-initialised.
            var sameDatabase = factory?.DbConnection != null && scopedWh.WH_SERVER == whModel.WH_SERVER && scopedWh.WH_DATABASE == whModel.WH_DATABASE;
            if (!ReferenceEquals(scopedWh, whModel))
            {
                // The new model's serialised properties are copied onto the existing scoped
                // instance rather than replacing it, so holders of that instance see the new
                // values. The copy is skipped when the caller passed the scoped instance itself.
                Newtonsoft.Json.JsonConvert.PopulateObject(Newtonsoft.Json.JsonConvert.SerializeObject(whModel), scopedWh);
            }
            if (!sameDatabase)
                factory?.Init(whModel);
            _container.SetWhGid(whModel.WH_GID);
        }

        public void Switch(Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO whModel)
        {
            Switch(Common.CommonMethod.GetConvertWhModel(whModel));
        }

        public void Switch(SCM.WMS7.Model.Models.wh_config whModel)
        {
            // Only WH_GID is read from the row; the full configuration is fetched from the role
            // management service by that id.
            Switch(SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetWHConfigByWHGID(whModel.WH_GID));
        }
    }
}
