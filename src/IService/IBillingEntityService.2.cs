using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Search and Get return billing_entity entities, while Create and Edit take the edit DTO, and
    /// Create returns the new ID. Edit and Delete default isCheckDataSource to true unless the
    /// caller passes false.
    /// </summary>
    public interface IBillingEntityService
    {
        /// <summary>
        /// 获取实体列表
        /// </summary>
        /// <param name="search">查询条件</param>
        List<billing_entity> Search(SearchParameters search);

        /// <summary>
        /// 获取单实体
        /// </summary>
        /// <param name="id">实体ID</param>
        billing_entity Get(string id);

        /// <summary>
        /// 创建实体
        /// </summary>
        /// <param name="dto">实体对象</param>
        string Create(BillingEntityEditDTO dto);

        /// <summary>
        /// 编辑实体
        /// </summary>
        /// <param name="dto">实体对象</param>
        void Edit(BillingEntityEditDTO dto,bool isCheckDataSource=true);

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <param name="id">实体ID</param>
        void Delete(string id,bool isCheckDataSource = true);

        /// <summary>
        /// 关联合同
        /// </summary>
        /// <param name="ids">实体对象</param>
        void SetContract(List<string> ids);
    }
}
