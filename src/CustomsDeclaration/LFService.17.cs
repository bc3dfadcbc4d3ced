/*
 * Receives a BOM pallet, cancels such receipts, and pushes stockup device tasks for an outbound
 * order. BomReceiving checks the location and splits the pallet's LPN rows into the key BOM SKU
 * and its components. It scales each component's palletized quantity by its BOM ratio, then passes
 * every row to CrossReceivingByLPN. CrossReceivingByLPN registers one generate-data process per
 * receipt and SKU group, runs manual receiving, then updates receipt status. BomCancelReceiving
 * reverses a whole pallet's history in one transaction. PushStockupTask marks up to pushCount
 * device tasks and sends them through the WES service.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.LF;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ReceiptReceivingAppService = SCM.WMS7.Service.CustomsDeclaration.LF.ReceiptReceivingAppService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        /// <summary>
        /// Receives a BOM pallet at lpnEditDTO.LOC. It throws a BusinessException if the location
        /// code is not found. It also throws if CrossReceivingByLPN reports EXEC_RESULT "N". Any
        /// exception is logged and rethrown.
        /// </summary>
        public object BomReceiving(ReceiptDetailLpnEditDTO lpnEditDTO)
        {
            try
            {
                _unity.Resolve<InboundInfoService>();
                _unity.Resolve<InboundCommonMethod>();
                var loc = _repo.Get<location>(d => d.LOC == lpnEditDTO.LOC);
                if (loc == null)
                {
                    throw new BusinessException(C.R($"货位{lpnEditDTO.LOC}不存在"));
                }

                // The row whose SKU matches the id returned by CheckBomSkuUdf is the key BOM.
                // Every other row on the LPN is treated as a child component of that BOM.
                List<receipt_detail_lpn> lst = this.GetBomReceiptLpnDetailList(lpnEditDTO.LPN_ID);
                string keyBomSkuID = this.CheckBomSkuUdf(lst);
                receipt_detail_lpn keyBom = lst.FirstOrDefault(d => d.SKU_ID == keyBomSkuID);
                SetKeyBomLot(lpnEditDTO, keyBom);
                List<receipt_detail_lpn> childBomList = lst.FindAll(d => d.SKU_ID != keyBomSkuID);
                bom key = this.GetBom(keyBomSkuID);
                // The BOM details are looked up by the key BOM's BOM_ID. CheckChildBomDeatil runs
                // before the loop below, which reads a BOM detail for each child SKU.
                List<bom_detail> bomDetailList = this.GetBomDetailList(key.BOM_ID);
                CheckChildBomDeatil(childBomList, bomDetailList);
                childBomList.ForEach(delegate(receipt_detail_lpn clb)
                {
                    // A child's quantity is the pallet quantity times its per-unit BOM quantity.
                    // For example, PALLETIZED_QTY 5 with BOM_QTY 2 gives 10. Children are also
                    // moved to the requested location, and these changed rows are what get
                    // received.
                    decimal bOM_QTY = bomDetailList.FirstOrDefault(d => d.COMPONENT_SKU_ID == clb.SKU_ID).BOM_QTY;
                    clb.LOC = lpnEditDTO.LOC;
                    clb.PALLETIZED_QTY = lpnEditDTO.PALLETIZED_QTY * bOM_QTY;
                });

                WHConfigQueryDTO wh = _unity.Resolve<WHConfigQueryDTO>();
                // CrossReceivingByLPN catches its own errors and returns them as an "N" result.
                // Throwing here turns that result back into a failure for the caller.
                WebApiResult webApiResult = CrossReceivingByLPN(lpnEditDTO.LPN_ID, lst, wh);
                if (webApiResult != null && webApiResult.EXEC_RESULT == "N")
                {
                    throw new Exception(webApiResult.ERROR_MSG);
                }

                return webApiResult;
            }
            catch (Exception exc)
            {
                LogEx.LogError(exc);
                throw exc;
            }
        }

        /// <summary>
        /// Receives the given LPN rows onto tolpnid. Failures are not thrown: any exception is
        /// logged and returned as EXEC_RESULT "N" with its message, and success returns "Y". Both
        /// results carry tolpnid as ID.
        /// </summary>
        public WebApiResult CrossReceivingByLPN(string tolpnid, List<receipt_detail_lpn> receiptLpnDetailList, WHConfigQueryDTO wh)
        {
            _unity.Resolve<UnitOfWork<scmwmsContext>>();
            InboundCommonMethod inboundCommonMethod = _unity.Resolve<InboundCommonMethod>();
            try
            {
                ReceivingUpdateReceiptDetailLpnProcess receivingUpdateReceiptDetailLpnProcess = _unity.Resolve<ReceivingUpdateReceiptDetailLpnProcess>();
                ReceiptReceivingAppService receiptReceivingAppService = _unity.Resolve<ReceiptReceivingAppService>();
                // The process dictionary is initialised before any generate process is registered
                // in the loop below.
                receiptReceivingAppService.InitDicProcess();
                // Rows are grouped by receipt and SKU, and each group gets its own generate-data
                // process.
                foreach (var receiptDetail in from n in receiptLpnDetailList
                                              group n by new { n.RECEIPT_ID, n.SKU_ID })
                {
                    ReceivingGenerateDataProcess receivingGenerateDataProcess = _unity.Resolve<ReceivingGenerateDataProcess>();
                    // receiptLines holds every line id of the receipt, across all its SKUs. lSNum
                    // below holds only the lines in this group.
                    List<decimal> receiptLines = (from d in receiptLpnDetailList.FindAll(d => d.RECEIPT_ID == receiptDetail.Key.RECEIPT_ID)
                                                  select d.RECEIPT_LINE_ID).Distinct().ToList();
                    receivingGenerateDataProcess.Init(receiptDetail.Key.RECEIPT_ID, receiptLines, receiptDetail.Key.SKU_ID, tolpnid, receiptDetail.ToList());
                    List<decimal> lSNum = (from d in receiptDetail
                                           select d.RECEIPT_LINE_ID).Distinct().ToList();
                    // Builds the key this group's process is registered under, from receipt id,
                    // line list and SKU joined with "|".
                    string key = string.Join("|", receiptDetail.Key.RECEIPT_ID, lSNum, receiptDetail.Key.SKU_ID);
                    receiptReceivingAppService.SetGenerateProcess(receivingGenerateDataProcess, key);
                }

                // The update process is registered before receiving runs, so it takes part in
                // ManualReceivingByReceiptDetailLpn over all rows.
                receivingUpdateReceiptDetailLpnProcess.Init();
                receiptReceivingAppService.SetAdditionalProcess(receivingUpdateReceiptDetailLpnProcess);
                receiptReceivingAppService.ManualReceivingByReceiptDetailLpn(receiptLpnDetailList);
                IEnumerable<string> recIds = (from d in receiptLpnDetailList
                                              select d.RECEIPT_ID).Distinct();
                // Each distinct receipt id touched is passed once, comma-joined, to move those
                // receipts to the Receiving step.
                inboundCommonMethod.UpdateReceiptStatusAsync(string.Join(",", recIds), ReceiptStep.Receiving, wh);
            }
            catch (Exception exc)
            {
                LogEx.LogError(exc);
                return new WebApiResult
                {
                    ID = tolpnid,
                    EXEC_RESULT = "N",
                    ERROR_MSG = exc.Message
                };
            }

            return new WebApiResult
            {
                ID = tolpnid,
                EXEC_RESULT = "Y"
            };
        }

        /// <summary>
        /// Maps each LPN row to a history DTO. Receipt-level fields such as owner, dimensions,
        /// weights and price come from the detail. Pallet-level fields such as lot attributes,
        /// dates, pack and location come from the LPN. Expected and received quantities both equal
        /// the palletized quantity, with null becoming 0. LOT and KEY_LOT are empty strings and the
        /// sync flag starts at "N".
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateHistory(receipt_detail detail, List<receipt_detail_lpn> lpns)
        {
            return lpns.Select((receipt_detail_lpn lpn) => new ReceiptDetailHistoryEditDTO
            {
                RECEIPT_ID = detail.RECEIPT_ID,
                RECEIPT_LINE_ID = detail.LINE_ID,
                RDL_LINE_ID = lpn.LINE_ID,
                OWNER_ID = detail.OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                LOT = "",
                LPN_ID = lpn.LPN_ID,
                CASE_ID = lpn.CASE_ID,
                KEY_LOT = "",
                EXPECTED_QTY = lpn.PALLETIZED_QTY.GetValueOrDefault(),
                RECEIVED_QTY = lpn.PALLETIZED_QTY.GetValueOrDefault(),
                PACK_ID = lpn.PACK_ID,
                UOM_ID = lpn.UOM_ID,
                EA_UOM_ID = lpn.EA_UOM_ID,
                PACK_QTY = lpn.PACK_QTY,
                LENGTH = detail.LENGTH,
                WIDTH = detail.WIDTH,
                HEIGHT = detail.HEIGHT,
                VOLUME = detail.VOLUME,
                GROSS_WGT = detail.GROSS_WGT,
                NET_WGT = detail.NET_WGT,
                UNIT_PRICE = detail.UNIT_PRICE,
                LOT_ATTR01 = lpn.LOT_ATTR01,
                LOT_ATTR02 = lpn.LOT_ATTR02,
                LOT_ATTR03 = lpn.LOT_ATTR03,
                LOT_ATTR04 = lpn.LOT_ATTR04,
                LOT_ATTR05 = lpn.LOT_ATTR05,
                LOT_ATTR06 = lpn.LOT_ATTR06,
                LOT_ATTR07 = lpn.LOT_ATTR07,
                LOT_ATTR08 = lpn.LOT_ATTR08,
                LOT_ATTR09 = lpn.LOT_ATTR09,
                LOT_ATTR10 = lpn.LOT_ATTR10,
                LOT_ATTR11 = lpn.LOT_ATTR11,
                LOT_ATTR12 = lpn.LOT_ATTR12,
                LOT_ATTR13 = lpn.LOT_ATTR13,
                LOT_ATTR14 = lpn.LOT_ATTR14,
                LOT_ATTR15 = lpn.LOT_ATTR15,
                EXTERNAL_LOT = lpn.EXTERNAL_LOT,
                PRODUCE_DATE = lpn.PRODUCE_DATE,
                EXPIRE_DATE = lpn.EXPIRE_DATE,
                SKU_PROPERTY = lpn.SKU_PROPERTY,
                VENDOR_ID = lpn.VENDOR_ID,
                IS_EDI_SYNC_FLG = "N",
                LOC = lpn.LOC,
                SKU_OWNER_ID = detail.SKU_OWNER_ID,
                WH_ID = detail.WH_ID
            }).ToList();
        }


        /// <summary>
        /// Cancels receipt history rows chosen by GUID. It throws if none are found. It also
        /// refuses when the pallet of the first record has history rows outside the selection, so a
        /// pallet is only cancelled as a whole. Returns an empty string on success.
        /// </summary>
        public string BomCancelReceiving(List<string> rdhGuids)
        {
            List<receipt_detail_history> list = _repo.GetByQuery<receipt_detail_history>((d) => rdhGuids.Contains(d.GUID));
            if (list == null || list.Count == 0)
            {
                throw new Exception("未找到收货记录！");
            }

            string lpn = list.First().LPN_ID;
            List<receipt_detail_history> list2 = _repo.GetByQuery<receipt_detail_history>((d) => lpn == d.LPN_ID && !rdhGuids.Contains(d.GUID));
            if (list2 != null && list2.Count > 0)
            {
                throw new Exception("该托盘存在多条收货明细，不支持单个取消！");
            }

            ReceivingProcessor receivingProcessor = _unity.Resolve<ReceivingProcessor>();
            UnitOfWork<scmwmsContext> unitOfWorkt = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> receiptids = (from s in list
                                        select s.RECEIPT_ID).Distinct().ToList();
            // Line ids are used only in Contains below, so duplicates here do no harm.
            List<decimal> receiptDetailLineIdList = (from d in list
                                                     select d.RECEIPT_LINE_ID).ToList();
            using (var transaction = unitOfWorkt.DataContext.Database.BeginTransaction())
            {
                try
                {
                    CrudRepositoryBase crud = _unity.Resolve<CrudRepositoryBase>();
                    // Receipt ids and line ids are filtered separately, so a detail can match a
                    // receipt from one record and a line from another. The FindAll below keeps
                    // only history rows with exactly this detail's receipt and line.
                    foreach (receipt_detail detail in crud.GetByQuery<receipt_detail>((l) => receiptids.Contains(l.RECEIPT_ID) && receiptDetailLineIdList.Contains(l.LINE_ID)))
                    {
                        List<receipt_detail_history> historyList = list.FindAll((d) => d.RECEIPT_ID == detail.RECEIPT_ID && detail.LINE_ID == d.RECEIPT_LINE_ID);
                        // The processor is given the detail before Cancel is called for that
                        // detail's history rows.
                        receivingProcessor.SetProcessData(detail, null, null);
                        receivingProcessor.Cancel(historyList);
                    }

                    IEnumerable<string> lpnList = (from d in list
                                                   select d.LPN_ID).Distinct();
                    // Every LPN row of the cancelled pallets on these receipts is set back to
                    // unreceived.
                    crud.GetByQuery<receipt_detail_lpn>((l) => receiptids.Contains(l.RECEIPT_ID) && lpnList.Contains(l.LPN_ID)).ForEach(delegate (receipt_detail_lpn d)
                    {
                        d.IS_RECEIVED = "N";
                        crud.Update(d);
                    });

                    // The unit of work is saved first, and then the database transaction is
                    // committed.
                    unitOfWorkt.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // On failure, everything done inside the transaction is rolled back, and the
                    // error is logged and rethrown.
                    transaction.Rollback();
                    LogEx.LogError(ex);
                    throw ex;
                }
                finally
                {
                    transaction?.Dispose();
                }
            }

            return "";
        }

        /// <summary>
        /// Sends stockup tasks for an order to devices. stockupShip and urgent are written as
        /// strings onto each device task before the push.
        /// </summary>
        public void PushStockupTask(string orderId, int pushCount, int stockupShip, int urgent)
        {
            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            // The order must be registered in the cache before GetOrder can return it. CheckExists
            // throws when the order is missing.
            cacheShippingOrderRelatedData.Register(orderId);
            cacheShippingOrderRelatedData.GetOrder().CheckExists(Tips.OutBoundOrderNotExist);
            int[] canPushStatus = new int[]
            {
                    OrderStockupStatus.New,
                    OrderStockupStatus.PartStockup
            };
            // Candidate lines are still New or PartStockup, are not yet flagged "Y" in SSD_UDF1,
            // and carry a device task id. They are taken in line order.
            List<shipping_stockup_detail> taskList = (from o in cacheShippingOrderRelatedData.GetStockupDetails(q => canPushStatus.Contains(q.STOCKUP_STATUS_SC) && (string.IsNullOrWhiteSpace(q.SSD_UDF1) || q.SSD_UDF1 != "Y") && !string.IsNullOrWhiteSpace(q.DEVICE_INTERACTIVE_TASK_ID))
                                                      orderby o.LINE_ID
                                                      select o).ToList();
            if (taskList == null || !taskList.Any())
            {
                throw new BusinessException(C.R("没有可下发的备货任务"));
            }

            // The first pushCount distinct task ids are taken in line order. For example, lines
            // with tasks A, A, B, C and pushCount 2 select A and B. Every line of those tasks is
            // then kept and flagged "Y".
            List<string> taskIds = ((from s in taskList
                                     select s.DEVICE_INTERACTIVE_TASK_ID).Distinct()).Take(pushCount).ToList();
            taskList = taskList.Where((w) => taskIds.Contains(w.DEVICE_INTERACTIVE_TASK_ID)).ToList();
            taskList.ForEach(delegate (shipping_stockup_detail f)
            {
                f.SSD_UDF1 = "Y";
            });

            int taskPushStatus = CommonStatus.New;
            // Only device tasks for the chosen ids that are still in New status are loaded. The
            // push throws if none remain.
            List<device_interactive_task> diList = _unity.Resolve<CrudRepositoryBase>().GetByQueryAsync<device_interactive_task>((q) => taskIds.Contains(q.DEVICE_INTERACTIVE_TASK_ID) && q.EXECUTE_STATUS == taskPushStatus).Result;
            if (diList == null || !diList.Any())
            {
                throw new BusinessException(C.R("没有可下发的设备任务"));
            }

            diList.ForEach(delegate (device_interactive_task f)
            {
                f.DIT_UDF1 = stockupShip.ToString();
                f.DIT_UDF2 = urgent.ToString();
            });

            _unity.Resolve<WESAppService>().ManualPushDeviceTasks(diList.Select((s) => s.DEVICE_INTERACTIVE_TASK_ID).ToList());
        }
    }
}
