/*
 * Declares container (lpn) details. There are searches by parameters, by case ids and by target
 * container ids, as well as over virtual containers. Updates cover the receipt id, the shipping
 * order id and the target case. There are also create, edit and a bulk set of detail entities.
 * Three of the update methods take the caller's IWmsWorkContext rather than working alone.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Most lookups return LpnDetailListQueryDTO; SearchLpnDetails returns LpnDetailQueryDTO
    /// instead.
    /// </summary>
    public interface IInvLpnDetailService
    {
        /// <summary>
        /// 根据参数获取，容器明细列表
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetLpnDetailListByParam(SearchParameters searchParameters);


        /// <summary>
        /// 获取虚拟容器明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetVLpnDetailListByParam(SearchParameters searchParameters);

        /// <summary>
        /// 根据CaseId获取容器明细列表
        /// </summary>
        /// <param name="csIds"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetLpnDetailListByCaseId(List<string> csIds);


        /// <summary>
        /// 根据容器Id获取容器明细
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetLpnDetailListByToLpnId(List<string> toLpnId);


        /// <summary>
        /// 根据articleId更新容器明细中的asnId
        /// </summary>
        /// <param name="ExterReceiptId"></param>
        void UpdateLpnDetail(string ExterReceiptId);

        /// <summary>
        /// The caller passes its own IWmsWorkContext, so the update is made through that context.
        /// The bool IsPalletRecciving goes with the quantity.
        /// </summary>
        void UpdateLpnDetailShippOrderId(string toLpnId, string shippOrderId, decimal qty, bool IsPalletRecciving, Quantum.Framework.IWmsWorkContext _unity);

        /// <summary>
        /// Takes a sku id in addition to the container and order. Like the update above, it uses
        /// the caller's context.
        /// </summary>
        void ClearLpnDetailShippOrderId(string toLpnId, string skuId, string shippingOrderId, Quantum.Framework.IWmsWorkContext _unity);

        /// <summary>
        /// Despite the method name, the parameters are a source case id and a target case id along
        /// with a quantity.
        /// </summary>
        void UpdateLpnDetailToLpnId(string caseId, string toCaseId, decimal qty, Quantum.Framework.IWmsWorkContext _unity);

        /// <summary>
        /// 获取容器
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LpnDetailQueryDTO> SearchLpnDetails(SearchParameters searchParameters);

        /// <summary>
        /// Returns a string from the created detail, while Edit returns nothing.
        /// </summary>
        string Create(LpnDetailEditDTO editDto);

        void Edit(LpnDetailEditDTO editDto);

        /// <summary>
        /// Takes lpn_detail entities directly rather than DTOs.
        /// </summary>
        void SetLpnDetail(List<lpn_detail> details);
    }
}
