using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Replacement order detail contract. SetParam or SetOrderParam must set the header before
    /// Create, Delete or EditOrderByDetail, since those take no order id.
    /// </summary>
    public interface IReplacementOrderDetailService
    {
        /// <summary>
        /// 设置业务的默认值
        /// </summary>
        /// <param name="replacementId"></param>
        void SetParam(string replacementId);

        /// <summary>
        /// 设置单头的值
        /// </summary>
        /// <param name="replacementOrder"></param>
        void SetOrderParam(replacement_order replacementOrder);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<replacement_order_detail> Search(SearchParameters searchParameters);

        /// <summary>
        /// 创建换货单明细
        /// </summary>
        /// <param name="editDto"></param>
        void Create(ReplacementOrderDetailEditDTO editDto);

        /// <summary>
        /// 删除换货单明细
        /// </summary>
        /// <param name="lineIds"></param>
        void Delete(List<decimal> lineIds);

        /// <summary>
        /// Takes no arguments and acts on the header set by SetParam or SetOrderParam.
        /// </summary>
        void EditOrderByDetail();
    }
}
