using SCM.WMS7.DTO.CustomsDeclaration.Garrino;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 备案商品服务接口
    /// </summary>
    public interface IGarrinoService
    {
        /// <summary>
        /// Saves pallet-level receipt details in one call.
        /// </summary>
        void SaveReceiptLpn(List<ReceiptDetailLpnEditDTO> ReceiptDetailLpnDtos);

        /// <summary>
        /// 上传导入
        /// </summary>
        /// <param name="WaveLotImportDtos"></param>
        List<SyncResult> WaveLotImport(List<WaveLotImportDTO> WaveLotImportDtos);

        /// <summary>
        /// 波次商城订单自动备货
        /// </summary>
        /// <param name="search"></param>
        /// <param name="sqlWhere">自定义SQL</param>
        /// <returns></returns>
        List<SyncResult> WaveAutoStockUp(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search, string sqlWhere);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 波次商城订单自动备货
        /// </summary>
        /// <param name="waveID">波次号</param>
        /// <param name="excuteMode">执行模式 1:模拟执行 2:正式执行</param>
        /// <returns></returns>
        List<SyncResult> WaveAutoStockUp(string waveID, int excuteMode);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 备货任务分配
        /// </summary>
        /// <param name="query"></param>
        void AssginStockupTask(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
#endif

        /// <summary>
        /// 更新库存批次属性
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        /// <param name="lpnId">容器号</param>
        /// <param name="udf">批次属性数据</param>
        void UpdateInvLotAttribute(string receiptId, string lpnId, DTO.Api.UpdateUdfDTO udf);

        /// <summary>
        /// 追加订单明细批次属性约束
        /// </summary>
        /// <param name="orderId">订单</param>
        void AppendOrderDetailLotAttrConstraint(string orderId, string customerId);

        /// <summary>
        /// 更新订单的附加信息
        /// </summary>
        /// <param name="orderId">订单</param>
        void UpdateAdditionalOrderUdfInfo(string orderId);


        /// <summary>
        /// 商城订单异步备货
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <param name="uomId"></param>
        /// <param name="pickQty"></param>
        /// <param name="loc"></param>
        /// <param name="lot"></param>
        StockupPickResultDTO WaveStockupExecAsync(string waveId,string skuId,string uomId,decimal pickQty,string loc, LotAttributeEditDTO lot);
    }
}
