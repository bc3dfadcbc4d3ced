/*
 * Declares switching the database context to a warehouse, with overloads for three different
 * warehouse configuration types.
 */
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// 数据库上下文工厂
    /// </summary>
    public interface ISwitchDbContextFactory
    {
        void Switch(WHConfigQueryDTO whModel);
        void Switch(DTO_WMS_WAREHOUSE_INFO whModel);
        void Switch(wh_config whModel);
    }
}
