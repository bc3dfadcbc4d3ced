/*
 * Receiving contract that covers single-line receiving through RecevingLine and SKU/lot receiving
 * across several receipts through ReceivingMultiPOAndLot. Callers configure it through setters for
 * validation, serial numbers, filter, LPN options, weights, unit, LPN id and custom putaway task
 * data. The follow-up automatic flow runs through DoNextAutoExecFlow, which hands back tasks, or
 * through DoNextAutoExecFlowSync.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 收货流程（暂未使用）
    /// </summary>
    public interface IReceivingProcessor
    {
        /// <summary>
		/// 收货校验接口
		/// </summary>
        IValidation<List<receipt_detail>> Validation { set; }

        /// <summary>
        /// Write-only: serial numbers can be set but cannot be read back through this interface.
        /// </summary>
        List<string> SerialNos { set; }

        /// <summary>
        /// 传入收货的入库单明细查询过滤参数（为了多采模式传入对应的入库单明细，可以集合过滤改为查询过滤）
        /// </summary>
        QueryModel Filter { get; set; }

        /// <summary>
        /// Read-only here; no member of this interface assigns it.
        /// </summary>
        List<string> LpnIds { get; }

        /// <summary>
        /// Readable and settable flag. By name it pairs with the two DoNextAutoExecFlow methods
        /// below.
        /// </summary>
        bool IsManualDoNextAutoExecFlow { get; set; }

        /// <summary>
        /// 异步执行下一步
        /// </summary>
        List<Task> DoNextAutoExecFlow();


        /// <summary>
        /// 行收货
        /// </summary>
        void RecevingLine(string receiptId, decimal lineId, DTO.Other.LotAttributeInfo lotInfo, decimal qty);

        /// <summary>
        /// 同SKU、LOT、LP（Lpn可为空）维度收货(传参SkuLot为空，Sku级收货)
        /// </summary>
        /// <returns>是否收获完成</returns>
        bool ReceivingMultiPOAndLot(List<string> receiptIds, string skuId, DTO.Query.LotAttributeDTO skuLot, string toLpnId, string toLoc, decimal receivedQty, DistributeOnlyFilterDetailManager filerManager, ReceivingSkuDTO receivingSkuDto = null, bool onlyPartLot = false);

        void SetLpnOptions(ReceivingLpnOptions lpnOptions);

        void SetWeightList(List<LpnReceivingWeightDTO> weightList);

        void SetUomId(string uomId);

        /// <summary>
        /// 设置收获的LpnId
        /// </summary>
        /// 暂时只在按Skulot收获的接口方法使用用来分拣境况下，铲车收获的时候生成在指定托盘
        /// <param name="lpnId"></param>
        void SetLpnId(string lpnId);

        /// <summary>
        /// 同步执行下一步
        /// </summary>
        void DoNextAutoExecFlowSync();

        /// <summary>
        /// 定制流程处理特殊的处理接口
        /// </summary>
        /// <param name="customizeGenreatePutawayTaskProcess"></param>
        void SetCustomizeNextFlowGenreatePutawayTaskProcess(SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess.IPutawayGenerateTaskData customizeGenreatePutawayTaskProcess);
    }
}
