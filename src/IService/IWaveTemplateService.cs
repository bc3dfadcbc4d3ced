using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 工作波次模板
    /// </summary>
    public interface IWaveTemplateService
    {
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>工作波次模板列表</returns>
        List<wave_template> Search(SearchParameters searchParameters);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>工作波次模板</returns>
        wave_template Get(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>SKU属性筛选列表</returns>
        List<wave_template_sku_filter> GetSkuFilters(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>订单属性筛选列表</returns>
        List<wave_template_order_filter> GetOrderFilters(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>库位筛选列表</returns>
        List<wave_template_location_filter> GetLocationFilters(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>C端筛选列表</returns>
        List<wave_template_customer_filter> GetCustomerFilters(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <returns>波次轮转列表</returns>
        List<wave_template_rotation> GetTemplateRotations(string id);
        /// <summary>
        /// 查找
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        /// <param name="lineId">波次轮转行号</param>
        /// <returns>波次轮转</returns>
        wave_template_rotation GetRotation(string id, decimal lineId);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="rotation">波次轮转</param>
        void CreateTemplateRotation(WaveTemplateRotationEditDTO rotation);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="rotation">波次轮转</param>
        void EditTemplateRotation(WaveTemplateRotationEditDTO rotation);
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id">工作波次模板ID</param>
        void DeleteTemplateRotations(string id);
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guid">guid</param>
        /// <param name="lineId">行号</param>
        void DeleteTemplateRotation(string guid, decimal lineId);
    }
}
