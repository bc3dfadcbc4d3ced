using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Shelf-life maintenance contract. Save, audit and delete each return one bool for the whole
    /// list. Import takes untyped rows and returns a list of objects.
    /// </summary>
    public interface ISkuMaintenanceService
    {
        /// <summary>
        /// 批量保存Sku生产日期保质期集合
        /// </summary>
        /// <param name="skuMaintenanceList">Sku生产日期保质期Dto集合</param>
        /// <returns>保存操作结果</returns>
        bool SaveSkuMaintenance(List<SkuMaintenanceEditDTO> skuMaintenanceList);

        /// <summary>
        /// 批量审核
        /// </summary>
        /// <param name="skuMaintenanceList">Sku效期Dto集合</param>
        /// <returns>审核结果</returns>
        bool Audited(List<SkuMaintenanceEditDTO> skuMaintenanceList);

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="skuMaintenanceList">Sku效期Dto集合</param>
        /// <returns>删除结果</returns>
        bool Delete(List<SkuMaintenanceEditDTO> skuMaintenanceList);

        /// <summary>
        /// 根据条件查询Sku效期所有字段
        /// </summary>
        /// <param name="queryparameters">查询条件</param>
        /// <returns>Sku效期查询Dto</returns>
        List<SkuMaintenanceQueryDTO> SearchSkuMaintenance(SearchParameters queryparameters);

        /// <summary>
        /// 批量导入Sku属性
        /// </summary>
        /// <param name="ImporData">需要导入的Sku数据</param>
        /// <returns>操作返回值</returns>
        List<object> SaveImportSkuMaintenance(List<object> ImporData);
    }
}
