using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Operational SKU records go through save, audit and delete, and each of these takes a whole
    /// batch of edit DTOs.
    /// </summary>
    public interface ISkuMaintenanceService
    {
        /// <summary>
        /// 查询商品运营档案的查询条件列表
        /// </summary>
        /// <param name="queryparameters">查询服务类型数据源及其属性参数</param>
        /// <returns>服务类型对象</returns>
        List<SkuMaintenanceQueryDTO> SearchSkuMaintenance(SearchParameters queryparameters);

        /// <summary>
        /// 保存商品运营档案的数据
        /// </summary>
        /// <param name="skuMaintenanceList">商品数据</param>
        /// <returns>服务类型对象</returns>
        bool SaveSkuMaintenance(List<SkuMaintenanceEditDTO> skuMaintenanceList);

        /// <summary>
        /// 审核商品运营档案的数据
        /// </summary>
        /// <param name="skuMaintenanceList"></param>
        /// <returns></returns>
        bool Audited(List<SkuMaintenanceEditDTO> skuMaintenanceList);

        /// <summary>
        /// 删除商品运营档案的数据
        /// </summary>
        /// <param name="skuMaintenanceList"></param>
        /// <returns></returns>
        bool Delete(List<SkuMaintenanceEditDTO> skuMaintenanceList);
        /// <summary>
        /// 商品维护导入
        /// custom
        /// </summary>
        /// <param name="ImporData"></param>
        /// <returns></returns>
        List<object> SaveImportSkuMaintenance(List<object> ImporData);
    }
}
