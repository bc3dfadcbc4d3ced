using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Sign-off details for shipping orders. A detail has an int id that CreateDetail returns.
    /// Details can be read or deleted one at a time, by order id, or by history id.
    /// </summary>
    public interface IShippingSignService
    {
        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        shipping_sign_detail GetDetail(int id);

        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="hisId"></param>
        /// <returns></returns>
        List<shipping_sign_detail> GetDetailsByHistory(string hisId);

        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        List<shipping_sign_detail> GetDetails(string orderId);

        /// <summary>
        /// 查询详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<shipping_sign_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// 创建一个出库签核的详情
        /// </summary>
        /// <param name="editDto"></param>
        int CreateDetail(ShippingSignDetailEditDTO editDto);

        /// <summary>
        /// 编辑一个出库签核的详情
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(ShippingSignDetailEditDTO editDto);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="id"></param>
        void DeleteDetail(int id);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="orderId"></param>
        void DeleteDetails(string orderId);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="hisId"></param>
        void DeleteDetailsByHistory(string hisId);
    }
}
