using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Mivirio;
using SCM.WMS7.DTO.CustomsDeclaration.Mivirio;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Groups inventory history, fee calculation, value-added charges, labor data and location
    /// lookups behind one service.
    /// </summary>
    public interface IMivirioService
    {
        /// <summary>
        /// 批量完成入库单历史库存(结单及明细结单时批量执行)
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<SyncResult> ReceiptAdditionRecordInventoryHistory(List<string> orderIds);

        /// <summary>
        /// 批量完成出库单历史库存(结单及明细结单时批量执行)
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<SyncResult> OubboundAdditionRecordInventoryHistory(List<string> orderIds);

        /// <summary>
        /// 获取收费明细计算数据的
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_mivirio_fee_detail> GetChargeTypeDetails(SearchParameters searchParameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据报价策略计算价格
        /// </summary>
        /// <param name="priceMethodId">计价方法id</param>
        /// <param name="orderId">订单id</param>
        /// <returns></returns>
        decimal CalcCostByPriceMethod(string priceMethodId, string orderId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 计算增值服务费
        /// </summary>
        /// <param name="vasChargeId"></param>
        void RecordVasCharge(string vasChargeId);
#endif

        /// <summary>
        /// 调用老TMS拣货/上架包材使用类型
        /// </summary>
        /// <param name="orderIds"></param>
        void WmsPickDetailAreaIdToTms(List<string> orderIds, string operateType = "");

        /// <summary>
        /// ownerId, orderId and billingBusinessTypeSc are passed as separate strings beside the
        /// CHARGE_DETAIL list.
        /// </summary>
        void SaveVasCharge(string ownerId, string orderId, List<CHARGE_DETAIL> details, string billingBusinessTypeSc);

        /// <summary>
        /// Unlike SaveVasCharge, takes only the order id and the charge details, with no owner or
        /// billing business type.
        /// </summary>
        void SaveAdditionDetailsVasCharge(string orderId, List<CHARGE_DETAIL> details);

        #region 物业接口单保存

        /// <summary>
        /// 保存工时统计表
        /// </summary>
        /// <param name="laborDataDtoList"></param>
        /// <returns></returns>
        void SaveLaborData(List<TTMivirioLaborDataStatisticsEditDTO> laborDataDtoList);

        #endregion

        /// <summary>
        /// guids is a single string, not a list, so several ids have to be packed into that one
        /// value.
        /// </summary>
        void UpdateInventoryHistoryInvoiceId(string billingId, string guids);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Keyed only by the shipping container id and returns nothing, so callers get no result
        /// object back.
        /// </summary>
        void ShippingByShippingContainerId(string shippingContainerId);
#endif

        /// <summary>
        /// Takes one owner and a list of SKU ids, and returns one SkuZoneAreaEmptyLocInfo list for
        /// the whole batch.
        /// </summary>
        List<SkuZoneAreaEmptyLocInfo> GetSkuZoneAreaEmptyLocInfo(string ownerId, List<string> skuIds);
    }
}
