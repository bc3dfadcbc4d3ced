/*
 * Declares three Switch overloads that each select the warehouse database from a differently typed
 * warehouse record.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// 分仓切换数据库的调用
    /// </summary>
    public interface ISwitchDbContextFactory
    {
        public void Switch(WHConfigQueryDTO whModel);
        public void Switch(DTO_WMS_WAREHOUSE_INFO whModel);
        public void Switch(wh_config whModel);
    }
}
