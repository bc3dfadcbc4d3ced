/*
 * Receiving, putaway, transfer-appointment lookups and arrival operations for this partial service
 * class. Most commands follow the same pattern. They resolve process objects from the work
 * context, call Init on them with the request values, and attach them to a receiving or putaway
 * app service. Only then do they call that service's entry method, so the processes shape how it
 * generates and checks data. The two transfer lookups group appointment details and keep only
 * groups whose expected quantity still exceeds the received quantity. CreatePutawayTaskBySkuNew
 * and Arrival first take named locks scoped to the warehouse, then commit explicitly through
 * AppServiceCommon.Commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common.Enum.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Exceptions;
using SCM.WMS7.Service.Common.JsonFormatter;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {
        /// <summary>
        /// Work context kept locally so every method can resolve its services and processes from
        /// it.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;

        /// <summary>
        /// Besides passing the dependencies to the base class, the constructor resolves the
        /// repository that the lookup methods use for their direct queries.
        /// </summary>
        public QUARETORService(Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Receives one SKU against several receipts at once. The generate process collects the
        /// receipt data, and the pre-receiving process is bound to the LPN; both must be attached
        /// before ManualReceiving runs.
        /// </summary>
        public void ReceivingMulitPOBySku(List<ReceivingMulitPORequestDTO> receiptInfos, string skuId, LotAttributeEditDTO lot, string lpnId, List<string> serialNos, ReceiptOptions options = null,QueryModel detailFilter = null, bool? isBulkGoods = null)
        {
            var receiptReceivingAppService = unity.Resolve<ReceiptReceivingAppService>();
            //创建预收货逻辑进程
            var entryProcess = unity.Resolve<MulitPOReceivingGenerateDataProcess>();
            var preProcess = unity.Resolve<MulitPOReceivingPreReceivingProcess>();
            // Only the LPN slot of the inventory key is filled, so the generated data is tied to
            // that container; detailFilter can narrow which receipt details are used.
            entryProcess.Init(receiptInfos, skuId, null, new InvKeyDTO(null, null, lpnId, null),detailFilter);
            preProcess.Init(lpnId);
            // SKU info is set only when the caller states whether the goods are bulk, and it uses
            // the first receipt's id (null when receiptInfos is null or empty).
            if (isBulkGoods != null)
            {
                preProcess.SetSkuInfo(receiptInfos?.FirstOrDefault()?.ReceiptId, skuId, isBulkGoods.Value);
            }
            receiptReceivingAppService.SetGenerateProcess(entryProcess);
            receiptReceivingAppService.SetPreReceivingProcess(preProcess);
            LotAttributeInfo lotInfo = null;
            if (lot != null)
            {
                // When lot is null, lotInfo stays null and receiving proceeds without these lot
                // attributes.
                lotInfo = new LotAttributeInfo { OnlyPartLot = true, Lot = lot };
            }
            // The receipt ids come from the generate process, so they exist only after its Init
            // call above.
            receiptReceivingAppService.ManualReceiving(entryProcess.ReceiptIds, skuId, lotInfo, options, serialNos);
        }

        /// <summary>
        /// 获取转仓子预约预约单未到货信息
        /// </summary>
        /// <param name="cartonNo"></param>
        /// <param name="asnNo"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<object> GetTransferUnreceivingInfos(string asnNo, string cartonNo, QueryModel filter = null)
        {

            // Lists outstanding transfer appointment lines by ASN and carton number; the same
            // process object supplies both the appointment rows and the per-row expected and
            // received quantities.
            var service = unity.Resolve<ReceivingTransferPreReceivingProcess>();
            var appointmentDetail = service.GetAppointmentDetails(cartonNo, null, asnNo);
            // Rows are grouped by APPOINTMENT_UDF8, UDF4 and UDF2, and the smallest RECEIPT_ID
            // stands for each group. For example, two rows expecting 10 and 5 with 10 and 2
            // received give 15 against 12, so the group is kept; 15 against 15 is dropped.
            var details = appointmentDetail.GroupBy(n => new { n.APPOINTMENT_UDF8, n.APPOINTMENT_UDF4, n.APPOINTMENT_UDF2 })
              .Select(n => new
              {
                  n.Key.APPOINTMENT_UDF4,
                  n.Key.APPOINTMENT_UDF2,
                  n.Key.APPOINTMENT_UDF8,
                  RECEIPT_ID = n.Min(a=>a.RECEIPT_ID),
                  EXPECTED_QTY = n.Sum(m => service.GetExpectQty(m)),
                  RECEIVED_QTY = n.Sum(m => service.GetReceivedQty(m)),
              }).Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY).ToList();
            if (details.Count > 0)
            {
                // The owner is read from the first remaining group's receipt and applied to every
                // returned row.
                var skuIds = details.Select(n => n.APPOINTMENT_UDF4).Distinct().ToList();
                string receiptId = details.First().RECEIPT_ID;
                var ownerId = repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == receiptId).Select(n => n.OWNER_ID).FirstOrDefault();
                if (!string.IsNullOrEmpty(ownerId))
                {
                    var ownerInfo = unity.Resolve<CacheOwnerInfo>();
                    // All distinct SKUs are loaded into the owner cache in one call before GetSku
                    // reads names per row; a missing SKU gives a null SKU_NAME.
                    ownerInfo.AddSkus(ownerId, skuIds.ToArray());
                    return details.Select(n =>
                               new
                               {
                                   SKU_ID = n.APPOINTMENT_UDF4,
                                   SKU_NAME = ownerInfo.GetSku(ownerId, n.APPOINTMENT_UDF4)?.SKU_NAME,
                                   OWNER_ID = ownerId,
                                   CARTON_NO = n.APPOINTMENT_UDF2,
                                   ASN_NO = n.APPOINTMENT_UDF8,
                                   RECEIPT_ID = n.RECEIPT_ID,
                                   EXPECTED_QTY = n.EXPECTED_QTY,
                                   RECEIVED_QTY = n.RECEIVED_QTY
                               }).Cast<object>().ToList();
                }
            }
            // An empty list means nothing is outstanding or the receipt has no owner.
            return new List<object>();
        }

        /// <summary>
        /// 获取转仓子预约预约单商品信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="cartonNo"></param>
        /// <param name="skuId"></param>
        /// <param name="produceDate"></param>
        /// <returns></returns>
        public object GetTransferUnreceivingSkuInfo(string receiptId,string cartonNo, string skuId, DateTime? produceDate = null)
        {
            // Returns the outstanding quantity of one SKU on one receipt and carton, optionally
            // filtered by production date.
            var service = unity.Resolve<ReceivingTransferPreReceivingProcess>();
            var appointmentDetail = service.GetAppointmentDetails(cartonNo,receiptId, null, skuId, produceDate);
            if (appointmentDetail.Count > 0)
            {
                var ownerId = repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == receiptId)
                    .Select(n => n.OWNER_ID).FirstOrDefault();
                // The pack id is taken from the first receipt detail line for this SKU and may be
                // null.
                string packId = repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId)
                    .Select(n => n.PACK_ID).FirstOrDefault();
                if (!string.IsNullOrEmpty(ownerId))
                {
                    var ownerInfo = unity.Resolve<CacheOwnerInfo>();
                    var skuRule = ownerInfo.GetSkuRule(ownerId, skuId);
                    if (skuRule != null)
                    {
                        // Production date splits groups only for shelf-life SKUs ("Y"). Otherwise,
                        // or when APPOINTMENT_UDF10 is empty, the key uses an empty string, so
                        // rows differing only by date merge into one group.
                        bool IsShelfLife = skuRule.IS_SHELF_LIFE == "Y";
                        var details = appointmentDetail.GroupBy(n => new { n.APPOINTMENT_UDF4, n.APPOINTMENT_UDF2, PRODUCT_DATE = IsShelfLife && !string.IsNullOrEmpty(n.APPOINTMENT_UDF10) ? n.APPOINTMENT_UDF10 : string.Empty })
                            .Select(n => new
                            {
                                n.Key.APPOINTMENT_UDF4,
                                n.Key.APPOINTMENT_UDF2,
                                n.Key.PRODUCT_DATE,
                                EXPECTED_QTY = n.Sum(m => service.GetExpectQty(m)),
                                RECEIVED_QTY = n.Sum(m => service.GetReceivedQty(m)),
                            }).Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY).ToList();

                        if (details.Count > 0)
                        {
                            // Only the first outstanding group is returned, even if several
                            // production dates remain.
                            return details.Select(n =>
                                         new
                                         {
                                             SKU_ID = skuId,
                                             SKU_NAME = skuRule.SKU_NAME,
                                             OWNER_ID = ownerId,
                                             CARTON_NO = n.APPOINTMENT_UDF2,
                                             PRODUCT_DATE = n.PRODUCT_DATE,
                                             EXPECTED_QTY = n.EXPECTED_QTY,
                                             RECEIVED_QTY = n.RECEIVED_QTY,
                                             PACK_ID = packId
                                         }).Cast<object>().FirstOrDefault();
                        } 
                    }
                }
            }
            // Null covers every failed step: no appointment rows, no owner, no SKU rule, or
            // nothing left to receive.
            return null;
        }

        /// <summary>
        /// 转仓子预约单商品收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="receivingQty"></param>
        /// <param name="cartonNo"></param>
        /// <param name="lot"></param>
        /// <param name="lpnId"></param>
        /// <param name="options"></param>
        public void ReceivingTransferBySku(string receiptId, string skuId, decimal receivingQty, string cartonNo, LotAttributeEditDTO lot, string lpnId,List<string> serialNos, ReceiptOptions options = null)
        {
            // Receives a quantity of one SKU from a transfer appointment's carton. A default
            // generate process is paired with the transfer pre-receiving process, which is given
            // the carton, quantity, lot and LPN.
            ReceiptReceivingAppService receiptReceivingAppService = unity.Resolve<ReceiptReceivingAppService>();

            DefaultReceivingGenerateDataProcess defaultReceivingProcess = unity.Resolve<DefaultReceivingGenerateDataProcess>();
            ReceivingTransferPreReceivingProcess defaultReceivingPreProcess = unity.Resolve<ReceivingTransferPreReceivingProcess>();

            //初始化收货进程
            defaultReceivingProcess.Init(receiptId, skuId, receivingQty, default, new InvKeyDTO(null, null, lpnId, null));
            // The pre-process gets the same receipt, SKU, quantity and LPN as the generate
            // process, plus the carton and lot it needs.
            defaultReceivingPreProcess.Init(receiptId, skuId, cartonNo, receivingQty, lot, lpnId);

            //添加默认的收货进程
            receiptReceivingAppService.SetGenerateProcess(defaultReceivingProcess);
            // Both processes must be attached before ManualReceiving below.
            receiptReceivingAppService.SetPreReceivingProcess(defaultReceivingPreProcess);

            //生成批次属性
            LotAttributeInfo lotInfo = null;
            if (lot != null)
            {
                // OnlyPartLot marks the edited lot as partial attributes; with no lot, null is
                // passed on.
                lotInfo = new LotAttributeInfo { OnlyPartLot = true, Lot = lot };
            }

            //调用收货
            receiptReceivingAppService.ManualReceiving(receiptId, skuId, lotInfo, options, serialNos);

        }

        /// <summary>
        /// Sku上架
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        public PutawayDetailQueryDTO CreatePutawayTaskBySku(string lpnId, string skuId, string packLevel, List<string> receiptIds)
        {
            // Creates a putaway task for one SKU on an LPN, then returns the first resulting
            // detail with its quantity replaced by a value derived from received and completed
            // totals.
            var receiptPutawayAppService = unity.Resolve<ReceiptPutawayAppService>();
            var process = unity.Resolve<CreatePutawayTaskBySkuContainerProcess>();
            process.Init(lpnId);
            // The container process is wrapped in a composite processor so the putaway service
            // runs it as an additional step while building task details.
            CompositeDataProcessor<putaway_task_detail> processor = new CompositeDataProcessor<putaway_task_detail>();
            processor.Add(process);
            receiptPutawayAppService.SetAdditionalProcess(processor);
            PutawayQueryResult result = receiptPutawayAppService.CreatePutawayTaskByLpn(lpnId, skuId, receiptIds);
            // When the putaway service returns no result, null is returned without querying
            // totals.
            if (result != null)
            {
                // Total received quantity for this LPN and SKU, restricted to the given receipts
                // when a list is supplied.
                var putawayQueryable = repo.GetQueryableByQuery<putaway_detail>(x => x.LPN_ID == lpnId
                && x.SKU_ID == skuId);
                if (receiptIds != null)
                {
                    putawayQueryable = putawayQueryable.Where(n => receiptIds.Contains(n.RECEIPT_ID));
                }
                var putawayCompleteQueryable = putawayQueryable.Sum(x => x.RECEIVED_QTY);

                // Total quantity already put away on completed task details, filtered the same
                // way.
                var putawayQueryable2 = repo.GetQueryableByQuery<putaway_task_detail>(x => x.LPN_ID == lpnId
                 && x.SKU_ID == skuId
                 && x.PT_STATUS_SC == PutawayStatus.Complete);
                if (receiptIds != null)
                {
                    putawayQueryable2 = putawayQueryable2.Where(n => receiptIds.Contains(n.RECEIPT_ID));
                }
                var putawayCompleteQueryable2 = putawayQueryable2.Sum(x => x.PUTAWAY_QTY);

                // First throws if the result holds no putaway details.
                var putawayDetailQueryDTO = result.putawaydetail.First();
                var skuPackService = unity.Resolve<ISkuPackService>();
                skuPackService.Init(putawayDetailQueryDTO.PACK_ID);
                // PUTAWAY_QTY is computed by GetDecReduce from the received total and the
                // completed total.
                putawayDetailQueryDTO.PUTAWAY_QTY = CommonMethod.GetDecReduce(putawayCompleteQueryable, putawayCompleteQueryable2);
                // The pack quantity for the requested pack level becomes 0 when the pack has none.
                putawayDetailQueryDTO.PACK_QTY = skuPackService.GetPack(packLevel, true).PACK_QTY.GetValueOrDefault();

                return putawayDetailQueryDTO;
            }
            return null;
        }

        public PutawayDetailQueryDTO CreatePutawayTaskBySkuNew(string lpnId, string skuId, string packLevel, List<string> receiptIds)
        {
            // A lock keyed by "GeneralPutawayTask" and the LPN serializes task creation for one
            // container; the using declaration releases it when the method exits, after the
            // commit.
            using var quantumLockManager = QuantumLockManager.GetQuantumLockManager("GeneralPutawayTask", lpnId);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
            quantumLockManager.Lock();
            var process = unity.Resolve<SkuPutawayProcess>();
            process.Init(lpnId, skuId, packLevel, receiptIds);
            process.CreateTask();
            // Changes are committed before GetPutawayInfo reads the resulting task information.
            AppServiceCommon.Commit(this);
            return process.GetPutawayInfo();
        }

        /// <summary>
        /// Lists receipt header fields for the lots in PickData, going from distinct lot numbers
        /// through the lot cache to distinct receipt ids.
        /// </summary>
        public List<object> GetPickReceiptLotInfo()
        {
            if (PickData != null && PickData.Count > 0)
            {
                var lotNums = PickData.Select(n => n.LOT).Distinct().ToArray();

                CacheLotData cache = unity.Resolve<CacheLotData>();
                // The cache must be initialized with the lot numbers before GetLots can return
                // them.
                cache.Init(lotNums);
                var receiptIds = cache.GetLots(lotNums.ToList()).Select(n => n.RECEIPT_ID).Distinct().ToList();
                var receiptList = repo.GetQueryableByQuery<v_receipt_list>(n => receiptIds.Contains(n.RECEIPT_ID))
                    .Select(n => new
                    {
                        RECEIPT_ID = n.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = n.EXTERNAL_RECEIPT_ID,
                        RECEIPT_TYPE_SC = n.RECEIPT_TYPE_SC,
                        R_UDF2 = n.R_UDF2,
                        R_UDF8 = n.R_UDF8,
                    })
                    .Cast<object>()
                    .ToList();
                return receiptList;
            }
            // With no pick data, an empty list is returned without touching the cache or database.
            return new List<object>();
        }

        /// <summary>
        /// 确认上架
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="actualPutawayLoc"></param>
        /// <param name="actualPutawayQty"></param>
        /// <param name="toLpnId"></param>
        public void ConfirmPutawayBySku(string lpnId, string skuId, string actualPutawayLoc, decimal actualPutawayQty, string toLpnId = null, List<string> receiptIds = null)
        {
            // Confirms putaway for one SKU on an LPN, with the container process attached as an
            // additional step before the confirm call, as in task creation.
            ReceiptPutawayAppService receiptPutawayAppService = unity.Resolve<ReceiptPutawayAppService>();

            var process = unity.Resolve<ConfirmPutawayBySkuContainerProcess>();
            process.Init(lpnId);
            CompositeDataProcessor<putaway_task_detail> processor = new CompositeDataProcessor<putaway_task_detail>();
            processor.Add(process);
            receiptPutawayAppService.SetAdditionalProcess(processor);

            receiptPutawayAppService.ConfirmPutawayByLpn(lpnId, actualPutawayLoc, actualPutawayQty, skuId, toLpnId, receiptIds);
        }

        /// <summary>
        /// Registers arrival for receipts after locking each one. When no waybill numbers are
        /// given, a generated equipment number is used instead.
        /// </summary>
        public void Arrival(List<string> waybillNos, string arrivalType, List<string> receiptIds)
        {
            var service = unity.Resolve<ArrivalService>();
            var process = unity.Resolve<EquipmentArrivalProcess>();


            // Duplicate waybill numbers are removed; a null list stays null.
            waybillNos = waybillNos?.Distinct().ToList();
           
            #region 锁获取
            // The lock manager is created with NoWait and then re-initialized per receipt with
            // RetyThreeTimes, so each receipt id is locked in turn. All locks are held until the
            // method exits.
            using var quantumLockManager = QuantumLockManager.GetQuantumLockManager("Arrival", null, null, QuantumLockManager.LockCondition.NoWait);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
            foreach (var receiptId in receiptIds)
            {
                quantumLockManager.Init(receiptId, null, QuantumLockManager.LockCondition.RetyThreeTimes);
                quantumLockManager.Lock();
            }

            #endregion
            // Without waybills, an equipment number is generated from arrivalType, checked, and
            // used as the only waybill, and the process is told to create an appointment.
            if (waybillNos.IsEmpty())
            {
                var equipmentNo = process.GenerateEquipmentNo(arrivalType);
                process.CheckEquipmentNo(equipmentNo);
                waybillNos = new List<string> { equipmentNo };
                process.SetIsCreateAppointment(true);
            }
           
           
            // Commits are prohibited while ReceiptArrival runs, so its changes are saved together
            // by the single commit afterwards.
            UnitOfWorkWrap.ProhibitCommit();
            ReceiptArrival(waybillNos, receiptIds);
            AppServiceCommon.Commit(this);
           
        }
    }
}
