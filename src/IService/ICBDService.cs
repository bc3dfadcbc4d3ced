/*
 * Declares queries for outbound pick details with customer data, and the box review and
 * review-cancel operations. Those operations identify their work by target LPN id and pick id, and
 * the cancel call also takes a shipping order id.
 */
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.Model.Repository.IRepository;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using Quantum.Framework.Core.StandardLib;
using SCM.WMS7.Model.Context;

namespace SCM.WMS7.Service.IService
{
    public interface ICBDService
    {
        /// <summary>
        /// 获取出库拣货数据（装载打包界面）
        /// </summary>
        List<ShippingPickDetailWithCustomerQueryDTO> GetShippingPickingData(string TO_LPN_ID, bool IsReview, string LoadLoc);

        /// <summary>
        /// 按箱复核
        /// </summary>
        void LpnReview(string TO_LPN_ID, string CUSTOMER_ID, string BALE_CASE, string PICK_ID);

        /// <summary>
        /// 取消按箱复核
        /// </summary>
        void CancelReview(string TO_LPN_ID, string PICK_ID, string SHIPPING_ORDER_ID);

        /// <summary>
        /// Returns the same DTO type as GetShippingPickingData. It takes general search parameters
        /// instead of an LPN, a review flag and a load location.
        /// </summary>
        List<ShippingPickDetailWithCustomerQueryDTO> SearchPickInfos(SearchParameters search);
    }
}
