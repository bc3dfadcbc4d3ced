using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 账单实体服务接口
    /// </summary>
    public interface IBillingEntityService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<billing_entity> Search(SearchParameters search);
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        billing_entity Get(string id);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        string Create(BillingEntityEditDTO dto);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="isCheckDataSource"></param>
        void Edit(BillingEntityEditDTO dto, bool isCheckDataSource = true);
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isCheckDataSource"></param>
        void Delete(string id, bool isCheckDataSource = true);

        //生成合同
        void SetContract(List<string> ids);
    }
}
