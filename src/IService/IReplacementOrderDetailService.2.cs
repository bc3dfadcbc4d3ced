using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Details of a relocation order. SetParam by id or SetOrderParam by model sets the order.
    /// Create, Delete and EditOrderByDetail take no order id, so they work on that order. Delete
    /// takes only decimal line ids within it.
    /// </summary>
    public interface IReplacementOrderDetailService
    {
        /// <summary>
        /// 移位单对象赋值
        /// </summary>
        void SetParam(string replacementId);
        /// <summary>
        /// 移位单对象赋值
        /// </summary>
        void SetOrderParam(replacement_order replacementOrder);

        /// <summary>
        /// 查询位移明细列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        List<replacement_order_detail> Search(SearchParameters searchParameters);

        /// <summary>
        /// 创建位移单明细
        /// </summary>
        /// <param name="editDto">编辑DTO</param>
        void Create(ReplacementOrderDetailEditDTO editDto);

        /// <summary>
        /// 删除位移单明细
        /// </summary>
        /// <param name="lineIds">lineIds</param>
        void Delete(List<decimal> lineIds);

        /// <summary>
        /// 按明细进行改变位移类型等到头表数据
        /// </summary>
        void EditOrderByDetail();
    }
}
