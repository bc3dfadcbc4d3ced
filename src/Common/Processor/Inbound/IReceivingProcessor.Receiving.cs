/*
 * Drives quick receiving. A caller configures validation, serial numbers, a query filter, Lpn
 * options, weights, a unit of measure and an Lpn id. It then receives one line, or one Sku across
 * several receipts, and triggers follow-on automatic flows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.EFEx.PolicyCheck;
using Quantum.Framework.IoC;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 快捷收货进程处理,注意线程安全
    /// </summary>
    public interface IReceivingProcessor
    {
        IValidation<List<receipt_detail>> Validation { set; }

        List<string> SerialNos { set; }

        QueryModel Filter { get; set; }

        List<string> LpnIds { get; }

        bool IsManualDoNextAutoExecFlow { get; set; }

        /// <summary>
        /// Returns Task objects the caller can await; DoNextAutoExecFlowSync is the form without
        /// task results.
        /// </summary>
        List<Task> DoNextAutoExecFlow();

        void RecevingLine(string receiptId, decimal lineId, LotAttributeInfo lotInfo, decimal qty);
        /// <summary>
        /// Receives a quantity of one Sku across several receipts into a target Lpn and location
        /// and returns a bool. receivingSkuDto defaults to null and onlyPartLot defaults to false.
        /// </summary>
        bool ReceivingMultiPOAndLot(List<string> receiptIds, string skuId, LotAttributeDTO skuLot,
        string toLpnId, string toLoc, decimal receivedQty, DistributeOnlyFilterDetailManager filerManager,
        ReceivingSkuDTO receivingSkuDto = null, bool onlyPartLot = false);
        void SetLpnOptions(ReceivingLpnOptions lpnOptions);
        void SetWeightList(List<LpnReceivingWeightDTO> weightList);

        void SetUomId(string uomId);

        void SetLpnId(string lpnId);

        void DoNextAutoExecFlowSync();

        void SetCustomizeNextFlowGenreatePutawayTaskProcess(IPutawayGenerateTaskData customizeGenreatePutawayTaskProcess);
    }
}
