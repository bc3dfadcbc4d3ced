using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The update and clear methods for shipping order ids and target LPNs take an IWmsWorkContext
    /// from the caller, so the caller decides which context their changes go into. Quantities are
    /// decimals. Create returns the guid of the new row. The caseId-based and toLpnId-based lookups
    /// both take lists, so one call can cover many cases or pallets.
    /// </summary>
    public interface IInvLpnDetailService
    {
        //根据查询条件获取LPN明细
        List<LpnDetailListQueryDTO> GetLpnDetailListByParam(SearchParameters searchParameters);

        //根据查询条件获取LPN明细
        List<LpnDetailListQueryDTO> GetVLpnDetailListByParam(SearchParameters searchParameters);

        /// <summary>
        /// 根据箱ID获取LPN明细
        /// </summary>
        /// <param name="csIds"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetLpnDetailListByCaseId(List<string> csIds);

        /// <summary>
        /// 根据箱ID获取LPN明细
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        List<LpnDetailListQueryDTO> GetLpnDetailListByToLpnId(List<string> toLpnId);

        /// <summary>
        /// 修改LpnDetail检验状态及检验数量
        /// </summary>
        /// <param name="ExterReceiptId"></param>
        /// <returns>void</returns>
        void UpdateLpnDetail(string ExterReceiptId);

        /// <summary>
        /// 通过toLpnId扫描出PLT箱子修改原先LPN明细的出货单ID
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns>void</returns>
        void UpdateLpnDetailShippOrderId(string toLpnId, string shippOrderId, decimal qty, bool IsPalletRecciving, IWmsWorkContext _unity);

        /// <summary>
        /// 分配清楚分配单
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="_unity"></param>
        void ClearLpnDetailShippOrderId(string toLpnId, string skuId, string shippingOrderId, IWmsWorkContext _unity);


        /// <summary>
        /// 修改LpnDetail ToLpnId
        /// </summary>
        /// <returns></returns>
        void UpdateLpnDetailToLpnId(string caseId, string toCaseId, decimal qty, IWmsWorkContext _unity);

        /// <summary>
        /// 根据参数查询lpn包装信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LpnDetailQueryDTO> SearchLpnDetails(SearchParameters searchParameters);

        /// <summary>
        /// 新增lpn包装信息
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns>guid</returns>
        string Create(LpnDetailEditDTO editDto);

        /// <summary>
        /// Edit takes a DTO and returns nothing. Unlike Create, it gives back no key.
        /// </summary>
        void Edit(LpnDetailEditDTO editDto);
        /// <summary>
        /// Takes entity objects directly rather than DTOs, unlike Create and Edit.
        /// </summary>
        void SetLpnDetail(List<lpn_detail> details);
    }
}
