using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Sign-off check details can be read, listed or deleted by detail id, by order id or by
    /// history id; CreateDetail returns the new detail's integer id.
    /// </summary>
    public interface IShippingSignService
    {
        /// <summary>
        /// 获取签收检验单明细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        shipping_sign_detail GetDetail(int id);
        /// <summary>
        /// 通过历史记录ID获取签收检验单明细
        /// </summary>
        /// <param name="hisId"></param>
        /// <returns></returns>
        List<shipping_sign_detail> GetDetailsByHistory(string hisId);
        /// <summary>
        /// 获取签收检验单明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        List<shipping_sign_detail> GetDetails(string orderId);
        /// <summary>
        /// 查询签收检验明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<shipping_sign_detail> SearchDetail(SearchParameters search);
        /// <summary>
        /// 创建签收检验单明细
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        int CreateDetail(ShippingSignDetailEditDTO editDto);
        /// <summary>
        /// 编辑签收检验单明细
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(ShippingSignDetailEditDTO editDto);
        /// <summary>
        /// 删除签收检验单明细
        /// </summary>
        /// <param name="id"></param>
        void DeleteDetail(int id);
        /// <summary>
        /// 删除签收检验单明细
        /// </summary>
        /// <param name="orderId"></param>
        void DeleteDetails(string orderId);
        /// <summary>
        /// 删除签收检验单明细
        /// </summary>
        /// <param name="hisId"></param>
        void DeleteDetailsByHistory(string hisId);
    }
}
